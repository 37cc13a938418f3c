/*
 * Reads and writes JSON files with the shared indented options. Read turns a missing, malformed or
 * IO-failing file into null, and Write replaces the target by moving a finished temporary file
 * over it.
 */
using System.Text.Json;

namespace Galvotec.Update;

public static class JsonFile
{
    public static T? Read<T>(string path) where T : class
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), UpdateFormat.JsonIndented)
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return null;
        }
    }

    public static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The process id in the temporary name keeps concurrent processes from writing to the same
        // temporary file.
        var tmp = path + ".tmp-" + Environment.ProcessId;
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, UpdateFormat.JsonIndented));
        try
        {
            File.Move(tmp, path, true);
        }
        catch (UnauthorizedAccessException)
        {
            try
            {
                // If the overwriting move is refused, the target is deleted and the move is tried
                // again.
                File.Delete(path);
                File.Move(tmp, path, true);
            }
            catch (Exception) when (DeleteQuietly(tmp))
            {
                throw;
            }
        }
    }

    // Cleanup on failure path; IO issues bubble original exception.
    private static bool DeleteQuietly(string file)
    {
        try
        {
            File.Delete(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        return false;
    }
}
