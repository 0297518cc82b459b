/*
 * Looks up shaders by name through Shader.Find and caches the results in a dictionary behind a
 * lazily created singleton. The named properties each call Find with a fixed shader path, so after
 * the first hit, repeated access reads the cache.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Shader工厂类
/// </summary>
public class ShaderManager
{
    /// <summary>
    /// Keyed by the full shader path passed to Find.
    /// </summary>
    Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

    static readonly object obj = new object();
    static volatile ShaderManager _instance = null;
    private ShaderManager() { }
    public static ShaderManager Ins
    {
        get
        {
            if (_instance == null)
            {
                lock(obj)
                {
                    if (_instance == null)
                    {
                        _instance = new ShaderManager();
                    }
                }
            }

            return _instance;
        }
    }

    public Shader Head { get { return Find("Custom/Role/Head"); } }
    public Shader Body { get { return Find("Custom/Role/Body"); } }
    public Shader Eye { get { return Find("Custom/Role/Eye"); } }
    public Shader Hair { get { return Find("Custom/Role/Hair_Transparent"); } }
    public Shader Hat { get { return Find("Custom/Role/Hat"); } }
    public Shader Glasses { get { return Find("Custom/Glasses"); } }
    public Shader RoleDefault { get { return Find("Custom/Role/RoleDefault"); } }
    public Shader TextureCombine { get { return Find("Custom/Texture_Combine"); } }
    public Shader HalfTransparent { get { return Find("Custom/Half_Transparent"); } }
    public Shader MobileDiffuse { get { return Find("Mobile/Diffuse"); } }
    public Shader MobileUnlit { get { return Find("Mobile/Unlit (Supports Lightmap)"); } }

    public Shader Find(string name)
    {
        // A cached entry that now compares null, such as a destroyed shader, is dropped and looked
        // up again.
        if (shaders.ContainsKey(name))
        {
            if (shaders[name] != null)
            {
                return shaders[name];
            }
            else
            {
                shaders.Remove(name);
            }
        }

        Shader shader = Shader.Find(name);

        // Misses are not cached, so a shader that is not found is searched for again on every
        // call.
        if (shader == null)
        {
            return null;
        }
        shaders.Add(name, shader);
        return shader;
    }
}
