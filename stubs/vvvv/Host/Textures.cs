// Stand-in host's renderer part: texture output pins of nodes that implement IPluginDXTexture, on one
// stand-in Direct3D 9 device. The last frame's textures are written as PNG files named after their pins.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using SlimDX.Direct3D9;
using VVVV.PluginInterfaces.V1;

namespace VVVV.Hosting
{
    public partial class NodeHost
    {
        /// <summary>The handle of the one device that textures are made on.</summary>
        public const int Device = 1;

        class TexturePin : IDXTextureOut
        {
            public string Name { get; set; }
            public int Texture;
        }

        readonly List<TexturePin> FTexturePins = new List<TexturePin>();

        /// <summary>
        /// The sliceMode and visibility arguments are ignored here and the pin has no slice count;
        /// vvvv's own host applies both to the pin it creates.
        /// </summary>
        public void CreateTextureOutput(string name, TSliceMode sliceMode, TPinVisibility visibility, out IDXTextureOut pin)
        {
            var texturePin = new TexturePin { Name = name };
            FTexturePins.Add(texturePin);
            pin = texturePin;
        }

        void Render(string step, Action<IPluginDXTexture, TexturePin> call)
        {
            var node = Node as IPluginDXTexture;
            if (node == null) return;
            foreach (var pin in FTexturePins)
            {
                try { call(node, pin); }
                catch (Exception e) { Console.Error.WriteLine("Frame " + FFrame + ", " + step + " " + pin.Name + ": " + e); }
            }
        }

        partial void AfterEvaluate(List<string> printed)
        {
            Render("UpdateResource", (node, pin) => node.UpdateResource(pin, Device));
            Render("GetTexture", (node, pin) => node.GetTexture(pin, Device, out pin.Texture));
            foreach (var pin in FTexturePins) printed.Add(pin.Name + "=" + pin.Texture);
        }

        partial void BeforeDispose()
        {
            foreach (var pin in FTexturePins)
            {
                var texture = SlimDX.Direct3D9.Texture.FromComPointer(pin.Texture);
                // On dispose this host also saves each texture as "<pin name>.png" in the working
                // folder, which vvvv's host does not do; the texture tests check for that file.
                if (texture != null) ToBitmap(texture).Save(pin.Name + ".png", ImageFormat.Png);
            }
            Render("DestroyResource", (node, pin) => node.DestroyResource(pin, Device, false));
        }

        static Bitmap ToBitmap(Texture texture)
        {
            var bitmap = new Bitmap(texture.Width, texture.Height, PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, texture.Width, texture.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            var row = new byte[texture.Width * 4];
            for (int y = 0; y < texture.Height; y++)
            {
                for (int x = 0; x < texture.Width; x++)
                {
                    if (texture.Format == SlimDX.Direct3D9.Format.L8)
                    {
                        byte l = texture.Pixels[y * texture.Width + x];
                        row[x * 4] = row[x * 4 + 1] = row[x * 4 + 2] = l;
                        row[x * 4 + 3] = 255;
                    }
                    else Array.Copy(texture.Pixels, (y * texture.Width + x) * 4, row, x * 4, 4);
                }
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
            bitmap.UnlockBits(data);
            return bitmap;
        }
    }
}
