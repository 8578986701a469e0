// Stand-in host's renderer part: texture output pins of nodes that implement IPluginDXTexture.
using System.Collections.Generic;
using VVVV.PluginInterfaces.V1;

namespace VVVV.Hosting
{
    public partial class NodeHost
    {
        class TexturePin : IDXTextureOut
        {
            public string Name { get; set; }
        }

        readonly List<TexturePin> FTexturePins = new List<TexturePin>();

        public void CreateTextureOutput(string name, TSliceMode sliceMode, TPinVisibility visibility, out IDXTextureOut pin)
        {
            var texturePin = new TexturePin { Name = name };
            FTexturePins.Add(texturePin);
            pin = texturePin;
        }
    }
}
