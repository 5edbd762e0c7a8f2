/*
 * Owns the on-disk layout under Root and the pack export and import cycle. Profile JSON goes
 * through ReadProfile and WriteProfile, which never throw for file or JSON errors. Import happens
 * in two steps. StageImport unpacks and validates a pack into import-staged while the app runs.
 * Initialize, called at start-up, then swaps that folder in. Export zips a live database backup
 * with the profile JSON files.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using WelroRex.Core.Storage;

namespace WelroRex.App;

/// <summary>
/// 本机资料目录：稿件数据库（data/）、设置与窗口布局（profile/）、运行日志。
/// 资料包 *.yebanpack 是数据库在线备份加 profile 文件的 zip；导入先校验并暂存，下次启动时切换。
/// </summary>
public static class LocalData
{
    /// <summary>
    /// The internal setter lets this assembly move the data folder; every path below is recomputed
    /// from Root on each access.
    /// </summary>
    public static string Root { get; internal set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelroRex");
    public static string Profile => Path.Combine(Root, "profile");
    public static string DatabasePath => Path.Combine(Root, "data", DatabaseFile);
    private const string DatabaseFile = "welrorex.db";
    private static string Staged => Path.Combine(Root, "import-staged");
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>先写临时文件再替换，写到一半失败时原文件不变。</summary>
    public static void AtomicWrite(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // A failed write leaves a .tmp file beside an untouched original; the next successful
        // write overwrites it.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text);
        File.Move(tmp, path, overwrite: true);
    }

    internal static T ReadProfile<T>(string file) where T : new()
    {
        try
        {
            var path = Path.Combine(Profile, file);
            // A file holding JSON null also falls back to a default instance.
            if (File.Exists(path)) return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) ?? new T();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            RunLog.Write($"{file} 读取失败，使用默认值: {ex.Message}");
        }
        return new T();
    }

    internal static void WriteProfile<T>(string file, T value)
    {
        // Failures are only logged, so a Save caller cannot tell whether the file changed.
        try { AtomicWrite(Path.Combine(Profile, file), JsonSerializer.Serialize(value, Json)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { RunLog.Write($"{file} 保存失败: {ex.Message}"); }
    }

    /// <summary>导出资料包：数据库在线备份 + profile 下的设置文件。没有打开的稿件库时直接打开本机数据库。</summary>
    public static void Export(string path, ScriptStore? store)
    {
        // A GUID-named temp folder keeps concurrent exports from sharing files.
        var work = Path.Combine(Path.GetTempPath(), "welrorex-export-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            var backup = Path.Combine(work, DatabaseFile);
            if (store != null) store.BackupTo(backup);
            else { using var local = new ScriptStore(DatabasePath); local.BackupTo(backup); }
            // The zip is built under a .tmp name and moved over path only when complete, so an
            // existing pack at path survives a failed export.
            var tmp = path + ".tmp";
            using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(backup, "data/" + DatabaseFile);
                if (Directory.Exists(Profile))
                    foreach (var file in Directory.GetFiles(Profile, "*.json"))
                        zip.CreateEntryFromFile(file, "profile/" + Path.GetFileName(file));
            }
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            // Closing pooled SQLite connections first keeps them from holding files in the work
            // folder when it is deleted; a failing delete is ignored.
            SqliteConnection.ClearAllPools();
            try { Directory.Delete(work, true); } catch (IOException) { }
        }
    }

    /// <summary>校验资料包并暂存；下次启动由 Initialize 切换。坏包抛 InvalidDataException（消息给用户看）。</summary>
    public static void StageImport(string path)
    {
        // A leftover folder from an interrupted import is removed first, so old files cannot mix
        // with this pack's.
        var work = Staged + ".tmp";
        if (Directory.Exists(work)) Directory.Delete(work, true);
        try
        {
            using (var zip = OpenPack(path))
            {
                if (zip.GetEntry("data/" + DatabaseFile) is null) throw new InvalidDataException("资料包里没有稿件数据库，请重新导出。");
                foreach (var entry in zip.Entries)
                {
                    var parts = entry.FullName.Split('/');
                    // Only the database and bare profile file names are taken; nothing lands outside the staging folder.
                    if (parts.Length != 2 || parts[1].Length == 0 || parts[1] != Path.GetFileName(parts[1])
                        || !(entry.FullName == "data/" + DatabaseFile || parts[0] == "profile" && parts[1].EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
                        continue;
                    var target = Path.Combine(work, parts[0], parts[1]);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // ExtractToFile does not overwrite, so a pack with two entries of the same
                    // name throws, and the whole staging is discarded.
                    entry.ExtractToFile(target);
                }
            }
            // Validation runs on the extracted copy, and only a copy that passes replaces an
            // earlier staged import.
            CheckDatabase(Path.Combine(work, "data", DatabaseFile));
            if (Directory.Exists(Staged)) Directory.Delete(Staged, true);
            Directory.Move(work, Staged);
        }
        catch
        {
            if (Directory.Exists(work)) Directory.Delete(work, true);
            throw;
        }
    }

    private static ZipArchive OpenPack(string path)
    {
        try { return ZipFile.OpenRead(path); }
        catch (InvalidDataException) { throw new InvalidDataException("这不是有效的页伴资料包，请选择导出的 .yebanpack 文件。"); }
    }

    private static void CheckDatabase(string db)
    {
        try
        {
            // Read-only and unpooled, so the file is released as soon as the connection is
            // disposed, and the staging folder can be moved right after.
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = db, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            connection.Open();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('scripts','script_versions','progress')";
            // All three tables must exist; a count of 2 marks the pack incomplete. This
            // InvalidDataException passes through the SqliteException handler unchanged.
            if (Convert.ToInt64(cmd.ExecuteScalar()) != 3) throw new InvalidDataException("资料包里的稿件数据库不完整，请重新导出。");
        }
        catch (SqliteException)
        {
            throw new InvalidDataException("资料包里的稿件数据库已损坏，请重新导出。");
        }
    }

    /// <summary>启动时调用：有暂存的资料包就切换过去，原资料移到一旁保留。返回给用户的提示，没有切换时为 null。</summary>
    public static string? Initialize()
    {
        Directory.CreateDirectory(Root);
        if (!Directory.Exists(Staged)) return null;
        try
        {
            // Named by local time to the second, so each import keeps its own copy of the previous
            // data.
            var aside = Path.Combine(Root, "before-import-" + DateTime.Now.ToString("yyyyMMddHHmmss"));
            Directory.CreateDirectory(aside);
            foreach (var part in new[] { "data", "profile" })
            {
                var current = Path.Combine(Root, part);
                // Each part is moved aside even when the pack has nothing for it, so a pack
                // without profile files starts with default settings.
                if (Directory.Exists(current)) Directory.Move(current, Path.Combine(aside, part));
                var incoming = Path.Combine(Staged, part);
                if (Directory.Exists(incoming)) Directory.Move(incoming, current);
            }
            Directory.Delete(Staged, true);
            RunLog.Write("已切换到导入的资料包；原资料保存在 " + aside);
            return "已启用导入的资料。原资料保存在：\n" + aside;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Staged is left in place on failure, so the next start tries the switch again.
            RunLog.Write("资料包切换失败: " + ex.Message);
            return "导入的资料未能启用，当前仍使用原资料：" + ex.Message;
        }
    }
}
