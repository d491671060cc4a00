/*
 * Replaces a file by writing a complete temporary copy beside it under a unique name, then moving
 * that copy over the target, so the target is not left half-written. On failure the temporary copy
 * is removed and the original exception rethrown.
 */
using System.Text;

namespace RalteTor.Edge.Shared;

public static class AtomicFile
{
   private static readonly UTF8Encoding Utf8WithoutBom = new(false);

   public static void WriteAllText(string path, string contents) =>
      Write(path, temporaryPath =>
      {
         using var stream = new FileStream(
            temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
         using var writer = new StreamWriter(stream, Utf8WithoutBom);
         writer.Write(contents);
         writer.Flush();
         // Forces the bytes to disk before the move replaces the target.
         stream.Flush(flushToDisk: true);
      });

   public static void Write(string path, Action<string> writeTemporary)
   {
      string temporary = $"{path}.{Guid.NewGuid():N}.tmp";
      try
      {
         writeTemporary(temporary);
         File.Move(temporary, path, overwrite: true);
      }
      catch
      {
         DeleteQuietly(temporary);
         throw;
      }
   }

   private static void DeleteQuietly(string path)
   {
      try { File.Delete(path); }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
   }
}
