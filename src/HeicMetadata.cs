/*
 * Writes a star rating into an image file's metadata in place through the Windows Imaging
 * Component's fast metadata encoder, without re-encoding the pixels. Both public methods follow
 * one chain: they create the imaging factory, open a read-write decoder on the file and take frame
 * 0. They then get a fast metadata encoder and its query writer, set the rating's IFD entry (and,
 * in SetRating, the rating percent's) from an unmanaged PROPVARIANT, and call Commit. SetRating
 * reports only success or failure, while TestFastMetadataEncoder writes a fixed rating and returns
 * text naming the last step reached or the error. Every COM object is released in reverse order
 * in a finally block.
 */
using System;
using System.Runtime.InteropServices;

namespace WindowsPhotoGalery
{
    public static partial class HeicMetadata
    {
        /// <summary>
        /// Class and interface GUIDs passed to CoCreateInstance; the interface GUID must match the
        /// Guid attribute on IWICImagingFactory below.
        /// </summary>
        private static readonly Guid CLSID_WICImagingFactory =
            new Guid("CACAF262-9370-4615-A13B-9F5539DA4C0A");

        private static readonly Guid IID_IWICImagingFactory =
            new Guid("EC5EC8A9-C395-4314-9C77-54D7A935FF70");

        /// <summary>
        /// Win32 access rights. Combined, they open the file for both reading and writing, so the
        /// decoder's handle also allows the write that Commit performs.
        /// </summary>
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;

        /// <summary>
        /// Metadata is read only when it is queried, rather than cached in full when the decoder
        /// opens.
        /// </summary>
        private const uint WICDecodeMetadataCacheOnDemand = 0x0;

        /// <summary>
        /// Holds only an unsigned 16-bit value. The type tag sits at offset 0, and the value sits
        /// at offset 8, after the three reserved words that the native layout places between them.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct PROPVARIANT
        {
            [FieldOffset(0)]
            public ushort vt;

            [FieldOffset(8)]
            public ushort uiVal;
        }

        /// <summary>
        /// VARTYPE code for an unsigned 16-bit integer.
        /// </summary>
        private const ushort VT_UI2 = 18;

        /// <summary>
        /// Plain P/Invoke, so failure comes back as a negative HRESULT that must be checked rather
        /// than as an exception. The out parameter is marshalled straight into a runtime-callable
        /// wrapper.
        /// </summary>
        [DllImport("ole32.dll")]
        private static extern int CoCreateInstance(
            ref Guid rclsid,
            IntPtr pUnkOuter,
            uint dwClsContext,
            ref Guid riid,
            [MarshalAs(UnmanagedType.Interface)]
			out IWICImagingFactory ppv);

        /// <summary>
        /// Methods are declared in native vtable order because IUnknown-based interop calls them by
        /// slot position. Unused methods stay as IntPtr-typed placeholders, and removing or
        /// reordering any of them makes later calls land on the wrong native function. Because the
        /// methods return void, a failing HRESULT is thrown as a COMException.
        /// </summary>
        [ComImport]
        [Guid("EC5EC8A9-C395-4314-9C77-54D7A935FF70")]
        [InterfaceType(
            ComInterfaceType.InterfaceIsIUnknown)]
        private interface IWICImagingFactory
        {
            void CreateDecoderFromFilename(
                [MarshalAs(
                    UnmanagedType.LPWStr)]
				string wzFilename,
                IntPtr pguidVendor,
                uint dwDesiredAccess,
                uint metadataOptions,
                [MarshalAs(
                    UnmanagedType.Interface)]
				out IWICBitmapDecoder ppIDecoder);

            void CreateDecoderFromStream(
                IntPtr pIStream,
                IntPtr pguidVendor,
                uint metadataOptions,
                out IntPtr ppIDecoder);

            void CreateDecoderFromFileHandle(
                IntPtr hFile,
                IntPtr pguidVendor,
                uint metadataOptions,
                out IntPtr ppIDecoder);

            void CreateComponentInfo(
                ref Guid clsidComponent,
                out IntPtr ppIInfo);

            void CreateDecoder(
                ref Guid guidContainerFormat,
                IntPtr pguidVendor,
                out IntPtr ppIDecoder);

            void CreateEncoder(
                ref Guid guidContainerFormat,
                IntPtr pguidVendor,
                out IntPtr ppIEncoder);

            void CreatePalette(
                out IntPtr ppIPalette);

            void CreateFormatConverter(
                out IntPtr ppIFormatConverter);

            void CreateBitmapScaler(
                out IntPtr ppIBitmapScaler);

            void CreateBitmapClipper(
                out IntPtr ppIBitmapClipper);

            void CreateBitmapFlipRotator(
                out IntPtr ppIBitmapFlipRotator);

            void CreateStream(
                out IntPtr ppIWICStream);

            void CreateColorContext(
                out IntPtr ppIWICColorContext);

            void CreateColorTransformer(
                out IntPtr ppIWICColorTransform);

            void CreateBitmap(
                uint uiWidth,
                uint uiHeight,
                ref Guid pixelFormat,
                uint option,
                out IntPtr ppIBitmap);

            void CreateBitmapFromSource(
                IntPtr pIBitmapSource,
                uint option,
                out IntPtr ppIBitmap);

            void CreateBitmapFromSourceRect(
                IntPtr pIBitmapSource,
                uint x,
                uint y,
                uint width,
                uint height,
                out IntPtr ppIBitmap);

            void CreateBitmapFromMemory(
                uint uiWidth,
                uint uiHeight,
                ref Guid pixelFormat,
                uint cbStride,
                uint cbBufferSize,
                IntPtr pbBuffer,
                out IntPtr ppIBitmap);

            void CreateBitmapFromHBITMAP(
                IntPtr hBitmap,
                IntPtr hPalette,
                uint options,
                out IntPtr ppIBitmap);

            void CreateBitmapFromHICON(
                IntPtr hIcon,
                out IntPtr ppIBitmap);

            void CreateComponentEnumerator(
                uint componentTypes,
                uint options,
                out IntPtr ppIEnumUnknown);

            void CreateFastMetadataEncoderFromDecoder(
                [MarshalAs(
                    UnmanagedType.Interface)]
				IWICBitmapDecoder
                pIDecoder,
                [MarshalAs(
                    UnmanagedType.Interface)]
				out IWICFastMetadataEncoder
                ppIFastEncoder);

            /// <summary>
            /// Used by both public methods; it turns one decoded frame into an encoder that edits
            /// that frame's metadata without touching the pixel data.
            /// </summary>
            void CreateFastMetadataEncoderFromFrameDecode(
                [MarshalAs(
                    UnmanagedType.Interface)]
				IWICBitmapFrameDecode
                pIFrameDecoder,
                [MarshalAs(
                    UnmanagedType.Interface)]
				out IWICFastMetadataEncoder
                ppIFastEncoder);
        }

        /// <summary>
        /// The same slot-order rule applies here: GetFrameCount and GetFrame are called, so every
        /// method declared before them must keep its place even though it is never used.
        /// </summary>
        [ComImport]
        [Guid("9EDDE9E7-8DEE-47EA-99DF-E6FAF2ED44BF")]
        [InterfaceType(
            ComInterfaceType.InterfaceIsIUnknown)]
        private interface IWICBitmapDecoder
        {
            void QueryCapability(
                IntPtr pIStream,
                out uint pdwCapability);

            void Initialize(
                IntPtr pIStream,
                uint cacheOptions);

            void GetContainerFormat(
                out Guid pguidContainerFormat);

            void GetDecoderInfo(
                out IntPtr ppIDecoderInfo);

            void CopyPalette(
                IntPtr pIPalette);

            void GetMetadataQueryReader(
                out IntPtr ppIMetadataQueryReader);

            void GetPreview(
                out IntPtr ppIBitmapSource);

            void GetColorContexts(
                uint cCount,
                IntPtr ppIColorContexts,
                out uint pcActualCount);

            void GetThumbnail(
                out IntPtr ppIThumbnail);

            void GetFrameCount(
                out uint pCount);

            void GetFrame(
                uint index,
                [MarshalAs(
                    UnmanagedType.Interface)]
				out IWICBitmapFrameDecode
                ppIBitmapFrame);
        }

        /// <summary>
        /// Only SetMetadataByName is called. It takes a metadata query path and a pointer to a
        /// PROPVARIANT in unmanaged memory, which is why the value is marshalled by hand rather
        /// than passed as an object.
        /// </summary>
        [ComImport]
        [Guid("30989668-E1C9-4597-B395-458EEDB808DF")]
        [InterfaceType(
            ComInterfaceType.InterfaceIsIUnknown)]
        private interface IWICMetadataQueryWriter
        {
            void GetContainerFormat(
                out Guid pguidContainerFormat);

            void GetLocation(
                uint cchMaxLength,
                IntPtr wzNamespace,
                out uint pcchActualLength);

            void GetMetadataByName(
                [MarshalAs(
                    UnmanagedType.LPWStr)]
				string wzName,
                IntPtr pvarValue);

            void GetEnumerator(
                out IntPtr ppIEnumString);

            void SetMetadataByName(
                [MarshalAs(
                    UnmanagedType.LPWStr)]
				string wzName,
                IntPtr pvarValue);

            void RemoveMetadataByName(
                [MarshalAs(
                    UnmanagedType.LPWStr)]
				string wzName);
        }

        /// <summary>
        /// Changes made through the query writer are only staged; Commit is the call that writes
        /// them back into the file.
        /// </summary>
        [ComImport]
        [Guid("B84E2C09-78C9-4AC4-8BD3-524AE1663A2F")]
        [InterfaceType(
            ComInterfaceType.InterfaceIsIUnknown)]
        private interface IWICFastMetadataEncoder
        {
            void Commit();

            void GetMetadataQueryWriter(
                [MarshalAs(
                    UnmanagedType.Interface)]
				out IWICMetadataQueryWriter
                ppIMetadataQueryWriter);
        }

                /// <summary>
                /// Returns false for an empty name and for any failure along the chain, including
                /// exceptions, so callers get no error detail. TestFastMetadataEncoder runs the
                /// same chain and reports where it stops.
                /// </summary>
                public static bool SetRating(
            string fileName,
            int rating)
        {
            if (string.IsNullOrEmpty(fileName))
                return false;

            // Out-of-range ratings are clamped rather than rejected: 0 or -3 becomes 1, and 7
            // becomes 5.
            if (rating < 1)
                rating = 1;

            if (rating > 5)
                rating = 5;

			// Declared before the try so the finally block can release whatever was created before
			// a failure; objects that were never obtained stay null and are skipped.
			IWICImagingFactory factory = null;
            IWICBitmapDecoder decoder = null;
            IWICBitmapFrameDecode frame = null;
            IWICFastMetadataEncoder encoder = null;
            IWICMetadataQueryWriter writer = null;

            // Unmanaged PROPVARIANT buffer, freed in the finally block whether or not the write
            // succeeded.
            IntPtr pv = IntPtr.Zero;

            try
            {
                Guid clsid =
                    CLSID_WICImagingFactory;

                Guid iid =
                    IID_IWICImagingFactory;

                // CoCreateInstance returns its status instead of throwing, so a negative HRESULT
                // is checked explicitly. The interface calls that follow throw COMException
                // instead, and the bare catch turns that into false.
                int hr =
                    CoCreateInstance(
                        ref clsid,
                        IntPtr.Zero,
                        1, // CLSCTX_INPROC_SERVER
                        ref iid,
                        out factory);

                if (hr < 0 ||
                    factory == null)
                {
                    return false;
                }

                // GENERIC_READ | GENERIC_WRITE
                uint desiredAccess =
                    GENERIC_READ |
                    GENERIC_WRITE;

                // Signals failure by throwing, for example when the file cannot be opened or
                // decoded, so the null check after it only guards an empty result.
                factory.CreateDecoderFromFilename(
                    fileName,
                    IntPtr.Zero,
                    desiredAccess,
                    WICDecodeMetadataCacheOnDemand,
                    out decoder);

                if (decoder == null)
                    return false;

                uint frameCount = 0;
                decoder.GetFrameCount(
                    out frameCount);

                // Only frame 0 is rated; an image that reports no frames has nothing to write to.
                if (frameCount == 0)
                    return false;

                decoder.GetFrame(
                    0,
                    out frame);

                if (frame == null)
                    return false;

                // Throws if WIC cannot provide a fast metadata encoder for this frame, and that
                // exception ends in false.
                factory.
                    CreateFastMetadataEncoderFromFrameDecode(
                        frame,
                        out encoder);

                if (encoder == null)
                    return false;

                encoder.GetMetadataQueryWriter(
                    out writer);

                if (writer == null)
                    return false;

                // The rating is packed as VT_UI2, so a 4-star rating is written as the 16-bit
                // value 4.
                PROPVARIANT ratingVar =
                    new PROPVARIANT();

                ratingVar.vt = VT_UI2;
                ratingVar.uiVal =
                    (ushort)rating;

                // StructureToPtr copies the struct into the fresh buffer. false is passed because
                // the buffer holds no earlier structure whose contents would need cleanup.
                pv =
                    Marshal.AllocCoTaskMem(
                        Marshal.SizeOf(
                            typeof(PROPVARIANT)));

                Marshal.StructureToPtr(
                    ratingVar,
                    pv,
                    false);

                // The value is staged on the writer under this query path; nothing reaches the
                // file until Commit.
                writer.SetMetadataByName(
                    "/ifd/{ushort=18246}",
                    pv);

                PROPVARIANT percentVar = new PROPVARIANT();
                percentVar.vt = VT_UI2;
                percentVar.uiVal = (ushort)(rating == 1 ? 1 : rating == 5 ? 99 : (rating - 1) * 25);

                IntPtr pvPercent = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(PROPVARIANT)));
                try
                {
                    Marshal.StructureToPtr(percentVar, pvPercent, false);
                    writer.SetMetadataByName("/ifd/{ushort=18249}", pvPercent);

                    // Writes the staged values into the file; if this throws, the outer catch
                    // returns false.
                    encoder.Commit();
                }
                finally
                {
                    Marshal.FreeCoTaskMem(pvPercent);
                }

                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // pv is cleared after freeing so the same buffer cannot be freed a second time.
                if (pv != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(pv);
                    pv = IntPtr.Zero;
                }

                // Releases happen in reverse order of creation, and each null check covers a
                // failure that occurred before that object was obtained.
                if (writer != null &&
                    Marshal.IsComObject(writer))
                {
                    Marshal.ReleaseComObject(writer);
                }

                if (encoder != null &&
                    Marshal.IsComObject(encoder))
                {
                    Marshal.ReleaseComObject(encoder);
                }

                if (frame != null &&
                    Marshal.IsComObject(frame))
                {
                    Marshal.ReleaseComObject(frame);
                }

                if (decoder != null &&
                    Marshal.IsComObject(decoder))
                {
                    Marshal.ReleaseComObject(decoder);
                }

                if (factory != null &&
                    Marshal.IsComObject(factory))
                {
                    Marshal.ReleaseComObject(factory);
                }
            }
        }

        /// <summary>
        /// Runs the same chain as SetRating but reports progress as text. Each early exit names the
        /// last stage reached, and each exception gives its HRESULT or type. It commits a real
        /// change, writing rating 2 to the file. It does not check for an empty name, so that
        /// failure also comes back through the catch blocks.
        /// </summary>
        public static string TestFastMetadataEncoder(
            string fileName)
        {
            IWICImagingFactory factory = null;
            IWICBitmapDecoder decoder = null;
            IWICBitmapFrameDecode frame = null;
            IWICFastMetadataEncoder encoder = null;
            IWICMetadataQueryWriter writer = null;

            try
            {
                Guid clsid =
                    CLSID_WICImagingFactory;

                Guid iid =
                    IID_IWICImagingFactory;

                int hr =
                    CoCreateInstance(
                        ref clsid,
                        IntPtr.Zero,
                        1,
                        ref iid,
                        out factory);

                if (hr < 0 ||
                    factory == null)
                {
                    // The HRESULT is formatted as eight hex digits, so -1 is shown as FFFFFFFF.
                    return
                        "WIC factory ERROR: 0x" +
                        hr.ToString("X8");
                }

                uint desiredAccess =
                    GENERIC_READ |
                    GENERIC_WRITE;

                factory.CreateDecoderFromFilename(
                    fileName,
                    IntPtr.Zero,
                    desiredAccess,
                    WICDecodeMetadataCacheOnDemand,
                    out decoder);

                if (decoder == null)
                    return "HEIC decoder NULL";

                uint frameCount = 0;

                decoder.GetFrameCount(
                    out frameCount);

                // Status lines are joined with CRLF so that each stage shows on its own line.
                if (frameCount == 0)
                {
                    return
                        "HEIC decoder OK\r\n" +
                        "Frames: 0";
                }

                decoder.GetFrame(
                    0,
                    out frame);

                if (frame == null)
                {
                    return
                        "HEIC decoder OK\r\n" +
                        "Frames: " + frameCount + "\r\n" +
                        "Frame 0 NULL";
                }

                factory.
                    CreateFastMetadataEncoderFromFrameDecode(
                        frame,
                        out encoder);

                if (encoder == null)
                {
                    return
                        "WIC factory OK\r\n" +
                        "HEIC decoder OK\r\n" +
                        "Frames: " +
                        frameCount + "\r\n" +
                        "Frame 0 OK\r\n" +
                        "FastMetadataEncoder NULL";
                }

                encoder.GetMetadataQueryWriter(
                    out writer);

                if (writer == null)
                {
                    return
                        "MetadataQueryWriter NULL";
                }

                // Fixed test value: rating 2 as VT_UI2, written through the same query path that
                // SetRating uses.
                PROPVARIANT pv =
                    new PROPVARIANT();

                pv.vt = VT_UI2;
                pv.uiVal = 2;

                IntPtr ptr =
                    Marshal.AllocCoTaskMem(
                        Marshal.SizeOf(
                            typeof(PROPVARIANT)));

                // The inner finally frees the buffer even when SetMetadataByName or Commit throws,
                // before the outer catch blocks build the message.
                try
                {
                    Marshal.StructureToPtr(
                        pv,
                        ptr,
                        false);

                    writer.SetMetadataByName(
                        "/ifd/{ushort=18246}",
                        ptr);

                    encoder.Commit();
                }
                finally
                {
                    Marshal.FreeCoTaskMem(ptr);
                }

                return
                    "WIC factory OK\r\n" +
                    "HEIC decoder OK\r\n" +
                    "Frames: " +
                    frameCount + "\r\n" +
                    "Frame 0 OK\r\n" +
                    "FastMetadataEncoder OK\r\n" +
                    "MetadataQueryWriter OK\r\n" +
                    "Rating 2 WRITE + COMMIT OK";
            }
            catch (COMException ex)
            {
                // For COM failures, the message shows the HRESULT from ErrorCode in hex, followed
                // by the runtime's message.
                return
                    "COM ERROR: 0x" +
                    ex.ErrorCode.ToString("X8") +
                    "\r\n\r\n" +
                    ex.Message;
            }
            catch (Exception ex)
            {
                // Any other exception is reported by its type name and message.
                return
                    ex.GetType().Name +
                    "\r\n\r\n" +
                    ex.Message;
            }
            finally
            {
                // Same reverse-order release as in SetRating, skipping objects that were never
                // obtained.
                if (writer != null &&
                    Marshal.IsComObject(writer))
                {
                    Marshal.ReleaseComObject(writer);
                }

                if (encoder != null &&
                    Marshal.IsComObject(encoder))
                {
                    Marshal.ReleaseComObject(encoder);
                }

                if (frame != null &&
                    Marshal.IsComObject(frame))
                {
                    Marshal.ReleaseComObject(frame);
                }

                if (decoder != null &&
                    Marshal.IsComObject(decoder))
                {
                    Marshal.ReleaseComObject(decoder);
                }

                if (factory != null &&
                    Marshal.IsComObject(factory))
                {
                    Marshal.ReleaseComObject(factory);
                }
            }
        }
    }
}
