// Stand-in for Windows' DPAPI (ProtectedData), which the served package offers only on Windows:
// data is sealed with AES-GCM under a key kept in a file that only the current user can read.
using System.IO;

namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser = 0, LocalMachine = 1 }

public static class ProtectedData
{
  static byte[] Key()
  {
    var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dpapi-stand-in");
    var file = Path.Combine(folder, "key");
    if (!File.Exists(file))
    {
      Directory.CreateDirectory(folder);
      File.WriteAllBytes(file, RandomNumberGenerator.GetBytes(32));
      if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
    return File.ReadAllBytes(file);
  }

  /// <summary>
  /// The scope is ignored here, and every call uses the one per-user key file, whereas DPAPI's
  /// LocalMachine scope lets any user of the machine unprotect the data.
  /// </summary>
  public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
  {
    var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
    var sealedData = new byte[nonce.Length + AesGcm.TagByteSizes.MaxSize + userData.Length];
    using var aes = new AesGcm(Key(), AesGcm.TagByteSizes.MaxSize);
    aes.Encrypt(nonce, userData, sealedData.AsSpan(nonce.Length + AesGcm.TagByteSizes.MaxSize),
      sealedData.AsSpan(nonce.Length, AesGcm.TagByteSizes.MaxSize), optionalEntropy);
    nonce.CopyTo(sealedData, 0);
    return sealedData;
  }

  public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
  {
    int nonceSize = AesGcm.NonceByteSizes.MaxSize, tagSize = AesGcm.TagByteSizes.MaxSize;
    var plain = new byte[encryptedData.Length - nonceSize - tagSize];
    using var aes = new AesGcm(Key(), tagSize);
    aes.Decrypt(encryptedData.AsSpan(0, nonceSize), encryptedData.AsSpan(nonceSize + tagSize),
      encryptedData.AsSpan(nonceSize, tagSize), plain, optionalEntropy);
    return plain;
  }
}
