/*
 * Keeps the remembered token on disk as a record { kind, token }, encrypted for the current
 * Windows user with DPAPI, so another account on the same PC can't read it.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

static class RememberedAccess {
 /// <summary>
 /// Returns the saved { kind, token }, or null when nothing is saved.
 /// </summary>
 public static string[] Load(string path) {
  if (!File.Exists(path)) return null;
  return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser)).Split('\n');
 }
 public static void Save(string path, string kind, string token) {
  Directory.CreateDirectory(Path.GetDirectoryName(path));
  File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(kind + "\n" + token), null, DataProtectionScope.CurrentUser));
 }
 /// <summary>
 /// An absent file, or an absent folder, is already forgotten.
 /// </summary>
 public static void Forget(string path) { if (File.Exists(path)) File.Delete(path); }
}
