/*
 * Resizes a Texture2D in place by bilinear sampling. Each new pixel maps to a point in the old
 * pixel grid and blends the four old pixels around that point. The texture is then reinitialised
 * at the new size, filled and applied.
 */
using UnityEngine;

namespace Dallalor.Maker
{
    public static class TextureScale
    {
        /// <summary>
        /// Resizes the texture in place, sampling the old pixels bilinearly
        /// </summary>
        public static void Bilinear(Texture2D tex, int newWidth, int newHeight)
        {
            Color[] source = tex.GetPixels();
            int width = tex.width;
            int height = tex.height;
            // First and last pixels line up. Going from 4 to 7 pixels wide gives a ratio of 3/6 =
            // 0.5, so new x 6 samples old x 3. A new size of 1 samples only the first row or
            // column.
            float ratioX = newWidth > 1 ? (width - 1f) / (newWidth - 1) : 0;
            float ratioY = newHeight > 1 ? (height - 1f) / (newHeight - 1) : 0;
            Color[] result = new Color[newWidth * newHeight];

            for (int y = 0; y < newHeight; y++)
            {
                float sourceY = y * ratioY;
                int y0 = (int)sourceY;
                int y1 = Mathf.Min(y0 + 1, height - 1);
                for (int x = 0; x < newWidth; x++)
                {
                    float sourceX = x * ratioX;
                    int x0 = (int)sourceX;
                    int x1 = Mathf.Min(x0 + 1, width - 1);
                    Color bottom = Color.Lerp(source[y0 * width + x0], source[y0 * width + x1], sourceX - x0);
                    Color top = Color.Lerp(source[y1 * width + x0], source[y1 * width + x1], sourceX - x0);
                    result[y * newWidth + x] = Color.Lerp(bottom, top, sourceY - y0);
                }
            }

            tex.Reinitialize(newWidth, newHeight);
            tex.SetPixels(result);
            tex.Apply();
        }
    }
}
