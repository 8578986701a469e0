/*
 * Publishes three Direct3D9 textures to the host, filled from raw pixel memory that derived code
 * points to through the three public pointers. The host drives the cycle: UpdateResource creates a
 * texture for a device on its first call and then copies the current buffer into it, GetTexture
 * hands back that texture's native pointer, and DestroyResource disposes it so the next update
 * builds it again. All three pins share the w and h fields, so the buffers and textures must agree
 * on that size.
 */
#region usings
using System;
using System.ComponentModel.Composition;
using System.Collections.Generic;
using System.Linq;
using SlimDX;
using SlimDX.Direct3D9;

using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;
using VVVV.Utils.VColor;
using VVVV.Utils.VMath;

using VVVV.Core;
using VVVV.Core.Logging;
        
#endregion usings

namespace VVVV.Nodes
{
	#region PluginInfo
	[PluginInfo(Name = "Template", Category = "Multitexture", Help = "MultiTexture plugin layout", Tags = "", AutoEvaluate = true)]
	#endregion PluginInfo
	public class MultitextureTemplateNode : IPluginEvaluate, IPluginDXTexture

	{
		#region fields & pins
        private IPluginHost FHost;
        /// <summary>
        /// One output pin per texture: users image, colour image and mask, in that order.
        /// </summary>
        private IDXTextureOut FTexOut1;
        private IDXTextureOut FTexOut2;
        private IDXTextureOut FTexOut3;

		/// <summary>
		/// Source buffers for the three textures; UpdateResource reads w*h*4 bytes from the first
		/// two and w*h bytes from the mask, so each must hold at least that much.
		/// </summary>
		public IntPtr bitmapPointer;
        public IntPtr RgbPointer;
        public IntPtr MaskPointer;
        [Import()]
        private ILogger FLogger;

		/// <summary>
		/// Texture size in pixels, shared by all three textures; a derived class may overwrite it
		/// before any texture is created.
		/// </summary>
		public int w = 640;
		public int h = 480;

		/// <summary>
		/// One texture per Direct3D device, keyed by the device pointer value the host passes as
		/// OnDevice.
		/// </summary>
		Dictionary<int, Texture> FTex1 = new Dictionary<int, Texture>();
        Dictionary<int, Texture> FTex2 = new Dictionary<int, Texture>();
        Dictionary<int, Texture> FTex3 = new Dictionary<int, Texture>();
		#endregion fields & pins

		/// <summary>
		/// Registers the three texture output pins with the host; their order fixes their order on
		/// the node.
		/// </summary>
		[ImportingConstructor]
		public MultitextureTemplateNode(IPluginHost host)
		{
			FHost = host;
            FHost.CreateTextureOutput("UsersTexture", TSliceMode.Single, TPinVisibility.True, out FTexOut1);
            FHost.CreateTextureOutput("RgbTexture", TSliceMode.Single, TPinVisibility.True, out FTexOut2);
            FHost.CreateTextureOutput("MaskTexture", TSliceMode.Single, TPinVisibility.True, out FTexOut3);
		}
        public void Evaluate(int SpreadMax)
        {
        		
			
        }
		
		/// <summary>
		/// Returns 0 when no texture exists yet for this device, otherwise the texture's COM
		/// pointer as an int; the three checks are independent, and only the one matching ForPin
		/// changes the result.
		/// </summary>
		public void GetTexture(IDXTextureOut ForPin, int OnDevice, out int tex)
		{
			tex = 0;
			if (ForPin == FTexOut1)
			{
				if (FTex1.ContainsKey(OnDevice))
					tex = FTex1[OnDevice].ComPointer.ToInt32();
			}
			
			if (ForPin == FTexOut2)
            {
                if (FTex2.ContainsKey(OnDevice))
                    tex = FTex2[OnDevice].ComPointer.ToInt32();
            }

            if (ForPin == FTexOut3)
            {
                if (FTex3.ContainsKey(OnDevice))
                    tex = FTex3[OnDevice].ComPointer.ToInt32();
            }
		}
		
		/// <summary>
		/// Disposes the texture before removing it from its dictionary; with the entry gone, the
		/// next UpdateResource for that device creates a new texture.
		/// </summary>
		public void DestroyResource(IPluginOut ForPin, int OnDevice, bool OnlyUnManaged)
		{
			if (ForPin == FTexOut1)
			{
				FLogger.Log(LogType.Debug, "Bye Bye tex 1");
				if (FTex1.ContainsKey(OnDevice))
				{	
					FTex1[OnDevice].Dispose();
					FTex1.Remove(OnDevice);
				
				}
			}

            if (ForPin == FTexOut2)
            {
                FLogger.Log(LogType.Debug, "Bye Bye tex 2");
                if (FTex2.ContainsKey(OnDevice))
                {
                    FTex2[OnDevice].Dispose();
                    FTex2.Remove(OnDevice);

                }
            }


            if (ForPin == FTexOut3)
            {
                FLogger.Log(LogType.Debug, "Bye Bye tex 3");
                if (FTex3.ContainsKey(OnDevice))
                {
                    FTex3[OnDevice].Dispose();
                    FTex3.Remove(OnDevice);

                }
            }
        }
		
		/// <summary>
		/// Called by the host for each pin and device; it rebuilds the pixel contents from the
		/// source buffer on every call, not only when the texture is first created.
		/// </summary>
		public void UpdateResource(IPluginOut ForPin, int OnDevice)
		{
			// The host passes the device as an int handle, which is wrapped here as a SlimDX
			// Device for texture creation.
			Device dev = Device.FromPointer(new IntPtr(OnDevice));
			
			if (ForPin == FTexOut1)
			{
				Texture texture;
				// The users texture is created only once a source buffer has been set.
				if (!FTex1.ContainsKey(OnDevice) && bitmapPointer!=IntPtr.Zero)
				{
					texture = new Texture(dev, w, h, 1, Usage.None, Format.A8R8G8B8, Pool.Managed);
					
					FTex1.Add(OnDevice, texture);
					
					FLogger.Log(LogType.Debug, "Tex 1 Done");
				}
			
                
				if (!FTex1.ContainsKey(OnDevice))
					return;
				texture = FTex1[OnDevice];
                Surface surface = texture.GetSurfaceLevel(0);
                // Discard tells the driver the old contents are not needed, because the whole
                // level is overwritten by the copy below; at 640x480 this copies 640*480*4 =
                // 1,228,800 bytes.
                DataRectangle rect = surface.LockRectangle(LockFlags.Discard);
                      //get the bitmap rectangle
                rect.Data.WriteRange(bitmapPointer, w * h * 4);

                surface.UnlockRectangle();
                surface.Dispose();
			}
			
			
            if (ForPin == FTexOut2)
            {
                Texture texture;
                if (!FTex2.ContainsKey(OnDevice) && RgbPointer != IntPtr.Zero)
                {
                    texture = new Texture(dev, w, h, 1, Usage.None, Format.A8R8G8B8, Pool.Managed);

                    FTex2.Add(OnDevice, texture);

                    FLogger.Log(LogType.Debug, "Tex 2 Done");
                }

                if (!FTex2.ContainsKey(OnDevice))
                    return;
                texture = FTex2[OnDevice];
                Surface surface = texture.GetSurfaceLevel(0);
                DataRectangle rect = surface.LockRectangle(LockFlags.Discard);
                //get the bitmap rectangle
                
                rect.Data.WriteRange(RgbPointer, w * h * 4);

                surface.UnlockRectangle();
                surface.Dispose();
            }


            if (ForPin == FTexOut3)
            {

                Texture texture;
                if (!FTex3.ContainsKey(OnDevice) && MaskPointer != IntPtr.Zero)
                {
                    // L8 stores one byte per pixel, which is why the mask copy below is w*h bytes
                    // (307,200 at 640x480) rather than w*h*4.
                    texture = new Texture(dev, w, h, 1, Usage.None, Format.L8, Pool.Managed);

                    FTex3.Add(OnDevice, texture);

                    FLogger.Log(LogType.Debug, "Tex 3 Done");
                }

                if (!FTex3.ContainsKey(OnDevice))
                    return;
                texture = FTex3[OnDevice];
                Surface surface = texture.GetSurfaceLevel(0);
                DataRectangle rect = surface.LockRectangle(LockFlags.Discard);
                //get the bitmap rectangle
                
                rect.Data.WriteRange(MaskPointer, w * h);

                surface.UnlockRectangle();
                surface.Dispose();
            }
		}
		
		#region dxtexture out
		#endregion 
		
		
	}
}
