/*
 * Restores the shaders of the materials on the configured renderers when the component starts.
 * Start walks the list, and FixOneRender gives each material the shader that
 * ShaderManager.Ins.Find returns for the material's current shader name. Empty material slots and
 * materials already showing Unity's error shader are logged and skipped.
 */
using UnityEngine;

public class AutoFixABShader : MonoBehaviour
{
    public OneFixRender[] fixRenderers;
	void Start () {
        if (fixRenderers != null)
        {
            for (int i = 0; i < fixRenderers.Length; i++)
            {
                this.FixOneRender(fixRenderers[i]);
            }
        }
	}

    private void FixOneRender(OneFixRender fixRender)
    {
        if ((fixRender == null) || (fixRender.renderer == null)
            || (null == fixRender.renderer.materials))
            return;

        Material[] materials = fixRender.renderer.materials;
        for (int j = 0; j < materials.Length; j++)
        {
            if (null == materials[j])
            {
                DebugE.LogError("材质丢失：" + fixRender.renderer.name + "的第" + j + "个材质");
                continue;
            }
            else if ("Hidden/InternalErrorShader" == materials[j].shader.name)
            {
                DebugE.LogError("Shader丢失：" + fixRender.renderer.name);
                continue;
            }

            materials[j].shader = ShaderManager.Ins.Find(materials[j].shader.name);
        }
    }
}

[System.Serializable]
public class OneFixRender
{
    public Renderer renderer;
    public string[] shaderNames;
}
