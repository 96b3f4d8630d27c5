using System.IO;
using System.Security.Cryptography;

namespace NorleRex.Helpers;

public static class EncryptionHelper
{
    /// <summary>
    /// The writing half of MainWindow.DecryptDataFromStream: a 4-byte length, then the DPAPI-protected bytes.
    /// </summary>
    public static void EncryptDataToStream(byte[] data, DataProtectionScope scope, Stream stream)
    {
        var encrypted = ProtectedData.Protect(data, null, scope);
        stream.Write(BitConverter.GetBytes(encrypted.Length), 0, 4);
        stream.Write(encrypted, 0, encrypted.Length);
    }
}
