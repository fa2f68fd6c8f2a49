// Stand-in for UnityWebRequest's upload and download handlers: raw upload bytes, a download buffer (data/text),
// and the texture download (UnityWebRequestTexture/DownloadHandlerTexture) giving a blank Texture2D of the image's size.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Download handlers receive the whole body at once through ReceiveData, which the request
    /// calls from its background task, and data, text and texture are all computed from that one
    /// stored array.
    /// </summary>
    public class UploadHandler : IDisposable
    {
        internal UploadHandler()
        {
        }

        public byte[] data { get; protected set; }

        public string contentType { get; set; }

        /// <summary>
        /// Dispose does nothing in this stub, while Unity's releases the handler's native
        /// resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    public class DownloadHandler : IDisposable
    {
        byte[] m_Data;
        string m_CharSet;

        internal DownloadHandler()
        {
        }

        public byte[] data => m_Data ?? Array.Empty<byte>();

        public string text
        {
            get
            {
                byte[] bytes = data;
                Encoding encoding = Encoding.UTF8;
                if (!string.IsNullOrEmpty(m_CharSet))
                {
                    try
                    {
                        encoding = Encoding.GetEncoding(m_CharSet.Trim('"'));
                    }
                    catch (ArgumentException)
                    {
                    }
                }
                string decoded = encoding.GetString(bytes);
                return decoded.Length > 0 && decoded[0] == '\uFEFF' ? decoded.Substring(1) : decoded;
            }
        }

        // Called from the request's background task when the body is in.
        internal virtual void ReceiveData(byte[] bytes, string charSet)
        {
            m_Data = bytes;
            m_CharSet = charSet;
        }

        /// <summary>
        /// Dispose does nothing in this stub, while Unity's releases the handler's native
        /// resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public DownloadHandlerBuffer()
        {
        }
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        Texture2D m_Texture;

        public DownloadHandlerTexture()
        {
        }

        /// <summary>
        /// The readable argument is ignored in this stub, whereas Unity uses it to decide whether
        /// scripts can read the downloaded texture's pixels.
        /// </summary>
        public DownloadHandlerTexture(bool readable)
        {
        }

        // A blank texture as large as the downloaded PNG/JPEG says (8x8 when the size cannot be read); made on first use.
        public Texture2D texture
        {
            get
            {
                if (m_Texture == null)
                {
                    ImageSize.TryRead(data, out int width, out int height);
                    m_Texture = new Texture2D(width, height);
                }
                return m_Texture;
            }
        }

        public static Texture2D GetContent(UnityWebRequest www)
        {
            if (www == null) throw new ArgumentNullException(nameof(www));
            if (!(www.downloadHandler is DownloadHandlerTexture handler))
            {
                throw new InvalidOperationException("Cannot get content from a UnityWebRequest without a DownloadHandlerTexture");
            }
            return handler.texture;
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(), null);

        /// <summary>
        /// nonReadable is ignored in this stub, whereas in Unity it makes the downloaded texture's
        /// pixels unreadable from scripts.
        /// </summary>
        public static UnityWebRequest GetTexture(string uri, bool nonReadable) => GetTexture(uri);
    }

    // Reads the pixel size from a PNG or JPEG header.
    static class ImageSize
    {
        public static bool TryRead(byte[] bytes, out int width, out int height)
        {
            width = 8;
            height = 8;
            if (bytes == null) return false;
            if (bytes.Length >= 24 && bytes[0] == 0x89 && bytes[1] == (byte)'P' && bytes[2] == (byte)'N' && bytes[3] == (byte)'G')
            {
                int w = BigEndian(bytes, 16, 4);
                int h = BigEndian(bytes, 20, 4);
                if (w <= 0 || h <= 0) return false;
                width = w;
                height = h;
                return true;
            }
            if (bytes.Length >= 4 && bytes[0] == 0xFF && bytes[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < bytes.Length)
                {
                    if (bytes[i] != 0xFF)
                    {
                        i++;
                        continue;
                    }
                    byte marker = bytes[i + 1];
                    if (marker == 0xFF)
                    {
                        i++;
                        continue;
                    }
                    int length = BigEndian(bytes, i + 2, 2);
                    bool startOfFrame = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                    if (startOfFrame)
                    {
                        int h = BigEndian(bytes, i + 5, 2);
                        int w = BigEndian(bytes, i + 7, 2);
                        if (w <= 0 || h <= 0) return false;
                        width = w;
                        height = h;
                        return true;
                    }
                    if (length < 2) return false;
                    i += 2 + length;
                }
            }
            return false;
        }

        static int BigEndian(byte[] bytes, int offset, int count)
        {
            int value = 0;
            for (int k = 0; k < count; k++) value = (value << 8) | bytes[offset + k];
            return value;
        }
    }
}
