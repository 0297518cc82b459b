/*
 * Holds one set of public values, scalars plus float arrays, and a copy constructor that builds an
 * independent duplicate whose arrays share no storage with the source.
 */
using System;

[Serializable]
public class BundleInfo
{
    public string task_id;
    public int gender_given;
    public float fov_given;
    public int hair_label;
    public int beard_label;
    public int has_glasses;
    public int shape_glasses;
    public int rim_glasses;
    public int is_q;
    public float iris_scale;
    public float[] base_texture_color;
    public float[] dst_transfer_color;
    public float[] color_list_interp_info;
    public float[] mouth_color;
    public float[] hair_color;
    public float[] brow_area;
    public int texture_height;
    public int texture_width;
    public float[] face_pup;

    /// <summary>
    /// Leaves every array field null, so an instance built this way cannot go to the copy
    /// constructor until its arrays are set.
    /// </summary>
    public BundleInfo()
    {
    }

    /// <summary>
    /// Each array field of info must be non-null, or its Clone call throws NullReferenceException;
    /// a null info throws on the first read.
    /// </summary>
    public BundleInfo(BundleInfo info)
    {
        task_id = info.task_id;
        gender_given = info.gender_given;
        fov_given = info.fov_given;
        hair_label = info.hair_label;
        beard_label = info.beard_label;
        has_glasses = info.has_glasses;
        shape_glasses = info.shape_glasses;
        rim_glasses = info.rim_glasses;
        is_q = info.is_q;
        iris_scale = info.iris_scale;
        // Clone yields a new array of the same floats, so writes into the copy's arrays leave the
        // source unchanged.
        base_texture_color = (float [] ) info.base_texture_color.Clone();
        dst_transfer_color = (float [] ) info.dst_transfer_color.Clone();
        color_list_interp_info = (float[])info.color_list_interp_info.Clone();
        mouth_color = (float [] ) info.mouth_color.Clone();
        hair_color = (float [] ) info.hair_color.Clone();
        brow_area = (float [] ) info.brow_area.Clone();
        texture_height = info.texture_height;
        texture_width = info.texture_width;
        face_pup = (float [] ) info.face_pup.Clone();
    }
}
