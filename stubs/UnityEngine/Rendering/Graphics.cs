// Stand-in for UnityEngine.Graphics (Unity engine): Blit copies pixels into the target (nearest
// neighbour when the sizes differ); a material's shader is not run (plain copy).
namespace UnityEngine
{
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { Blit(source, dest, null); }

        /// <summary>Copies source into dest (null: the screen, not kept) and makes dest the active target.</summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
            RenderTexture.active = dest;
            if (!dest || !source || source.w == 0 || source.h == 0) return;
            Color32[] src = source.pixels, dst = dest.pixels;
            int sw = source.w, sh = source.h, dw = dest.w, dh = dest.h;
            for (int y = 0; y < dh; y++)
            {
                int sy = (int)((y + 0.5f) * sh / dh);
                for (int x = 0; x < dw; x++) dst[y * dw + x] = src[sy * sw + (int)((x + 0.5f) * sw / dw)];
            }
        }
    }
}
