/*
 * Reads video and music metadata for a file through a native library and turns the structs it
 * fills into VideoMediaProperties and MusicMediaProperties records. For .wmv and .asf files, video
 * results are then patched with frame rate and encoding bitrate taken from Windows Storage
 * properties. Native strings arrive as BSTR pointers, and ConvertAndFreeBstr copies each one to a
 * managed string and then frees it. When the native call fails or an exception is thrown, the
 * methods return a placeholder record whose last flag is false instead of throwing.
 */
namespace MediaViewer;

using System.Runtime.InteropServices;
using Windows.Storage;

public static partial class MediaResolver
{
    // The name of the imported DLL.
    // This assumes the DLL is in the same directory or accessible via the system PATH.
    private const string DllName = "MediaLibrary.dll";

    /// <summary>
    /// The bool return is marshalled as a single byte, and true means outProps was filled.
    /// </summary>
    [LibraryImport(DllName, StringMarshalling = StringMarshalling.Utf8)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static partial bool GetVideoPropertiesNative(string filePath, out NativeVideoProperties outProps);

    [LibraryImport(DllName, StringMarshalling = StringMarshalling.Utf8)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static partial bool GetMusicPropertiesNative(string filePath, out NativeMusicProperties outProps);

    public static async Task<VideoMediaProperties> GetVideoProperties(string filePath)
    {
        VideoMediaProperties videoProps;
        try
        {
            if (GetVideoPropertiesNative(filePath, out var nativeProps))
            {
                // MP4 containers don't have the property `FrameRate`
                string fileExtension = Path.GetExtension(filePath).ToLowerInvariant();
                // Only these two extensions get the Storage lookup, so other containers keep
                // whatever the native call returned.
                if (fileExtension == ".wmv" || fileExtension == ".asf")
                {
                    // Any failure in this lookup is swallowed, so the native values stay in place.
                    try
                    {
                        // The slice drops the first four characters, the length of the \\?\
                        // prefix, before the path goes to StorageFile, while the native call above
                        // received filePath unchanged.
                        var f = await StorageFile.GetFileFromPathAsync(filePath[@"\\?\".Length..]);
                        var prop = await f.Properties.RetrievePropertiesAsync(["System.Video.FrameRate", "System.Video.EncodingBitrate"]);
                        if (prop.TryGetValue("System.Video.FrameRate", out var frameRate))
                        {
                            if (frameRate is uint u)
                            {
                                // The stored value is fps times 1000, so 29970 gives 29.97.
                                double fps = u / 1000.0; // value is in 'fps * 1000'
                                if (fps > 0.0) nativeProps.FrameRate = fps;
                            }
                        }
                        if (prop.TryGetValue("System.Video.EncodingBitrate", out var dataRate))
                        {
                            if (dataRate is uint u)
                            {
                                // A zero value or a value that is not a uint leaves the native
                                // data rate as it was.
                                if (u > 0) nativeProps.DataRate = u;
                            }
                        }
                    }
                    catch { }
                }

                // Any unknown code falls back to "2D", just like code 0.
                string type = nativeProps.Type switch
                {
                    0 => "2D",
                    1 => "3D",
                    2 => "VR",
                    _ => "2D"
                };
                // DurationTicks is read as TimeSpan ticks, which are 100-nanosecond units.
                videoProps = new VideoMediaProperties(type, nativeProps.Width, nativeProps.Height, nativeProps.DataRate, nativeProps.FrameRate, TimeSpan.FromTicks(nativeProps.DurationTicks), true);
            }
            else
            {
                // A "?" type, zero values and false mark a failed native lookup, and the catch
                // below builds the same record for an exception.
                videoProps = new VideoMediaProperties("?", 0u, 0u, 0, 0.0, TimeSpan.Zero, false);
            }
        } catch(Exception) {
            videoProps = new VideoMediaProperties("?", 0u, 0u, 0, 0.0, TimeSpan.Zero, false);
        }
        return videoProps;
    }


    public static MusicMediaProperties GetMusicProperties(string filePath)
    {
        MusicMediaProperties musicProps;
        try
        {
            if (GetMusicPropertiesNative(filePath, out var nativeProps))
            {
                // Each of the five pointers is converted and freed in argument order, and a null
                // pointer becomes an empty string.
                musicProps = new(ConvertAndFreeBstr(nativeProps.TitlePtr), ConvertAndFreeBstr(nativeProps.ArtistPtr), ConvertAndFreeBstr(nativeProps.AlbumPtr), ConvertAndFreeBstr(nativeProps.TrackNumberPtr), ConvertAndFreeBstr(nativeProps.GenrePtr), nativeProps.Bitrate, TimeSpan.FromTicks(nativeProps.DurationTicks), true);
            }
            else
            {
                musicProps = new(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, 0L, TimeSpan.Zero, false);
            }
        } catch (Exception)
        {
            musicProps = new(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, 0L, TimeSpan.Zero, false);
        }

        return musicProps;
    }

    /// <summary>
    /// Copies a native BSTR into a managed string and releases the native memory, returning an
    /// empty string for a null pointer or any marshalling error.
    /// </summary>
    private static string ConvertAndFreeBstr(IntPtr bstrPtr)
    {
        if (bstrPtr == IntPtr.Zero)
        {
            return string.Empty;
        }
        try
        {
            // The string must be copied before FreeBSTR runs, because the copy reads the memory
            // that FreeBSTR releases.
            string bstr = Marshal.PtrToStringBSTR(bstrPtr);
            Marshal.FreeBSTR(bstrPtr);
            return bstr ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// The order and types of the fields must match the struct the native library writes through
    /// the out parameter.
    /// </summary>
    private struct NativeMusicProperties
    {
        public IntPtr TitlePtr;
        public IntPtr ArtistPtr;
        public IntPtr AlbumPtr;
        public IntPtr TrackNumberPtr;
        public IntPtr GenrePtr;
        public long Bitrate;
        public long DurationTicks;
    }

    private struct NativeVideoProperties
    {
        public int Type;
        public uint Width;
        public uint Height;
        public long DataRate;
        public double FrameRate;
        public long DurationTicks;
    }
}
