/*
 * The other part of HeicMetadata: the WIC frame interface that IWICBitmapDecoder.GetFrame returns
 * and IWICImagingFactory.CreateFastMetadataEncoderFromFrameDecode takes. The frame is only handed
 * on, never called, so the interface declares no methods.
 */
using System.Runtime.InteropServices;

namespace WindowsPhotoGalery
{
    public static partial class HeicMetadata
    {
        [ComImport]
        [Guid("3B16811B-6A43-4EC9-A813-3D930C13B940")]
        [InterfaceType(
            ComInterfaceType.InterfaceIsIUnknown)]
        private interface IWICBitmapFrameDecode
        {
        }
    }
}
