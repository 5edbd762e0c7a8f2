/*
 * Keeps scripts, their library metadata (category, soft-delete time, pin and rank), notes and
 * questions, edit history and reading cursors in one SQLite connection opened by the constructor.
 * The public methods share that connection under _lock, and most of them catch exceptions, report
 * them through Faulted and return a fallback value (0, false, null or an empty list). Reading
 * positions go into a single pending slot through SaveProgress. A background thread waits for a
 * pulse, sleeps until the slot is about one second old, and then WritePendingNow upserts it into
 * progress. Flush, BackupTo and Dispose drain the slot directly. Edits copy the old content into
 * script_edits before overwriting it, and soft-deleted scripts stay restorable for 30 days until
 * PurgeTrash removes them and all their rows.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace WelroRex.Core.Storage
{
    /// <summary>
    /// 本机持久化：稿件、稿件库信息与阅读游标。
    /// 1. 游标写入走后台写入线程（节流），不阻塞调用方；
    /// 2. 写入失败通过 Faulted 报告，不抛给调用方。
    /// </summary>
    public sealed class ScriptStore : IDisposable
    {
        /// <summary>
        /// Delay before WriterLoop writes a queued cursor. It is measured from when the slot first
        /// became non-empty, not from the latest SaveProgress call.
        /// </summary>
        public const int FlushIntervalMs = 1000;

        /// <summary>
        /// Guards _conn and the pending-cursor pair. Callers and the writer thread both take it,
        /// and Monitor is reentrant, so MoveScript and RestoreRevision can call other locked
        /// methods.
        /// </summary>
        private readonly object _lock = new();
        private readonly SqliteConnection _conn;
        /// <summary>
        /// Auto-reset, so each Set wakes the writer at most once. SaveProgress and Dispose set it
        /// to cut short the writer's 200 ms wait.
        /// </summary>
        private readonly AutoResetEvent _pulse = new(false);
        private readonly Thread _writer;
        /// <summary>
        /// Invoked on every quota check. A null delegate or a null result means there is no limit.
        /// </summary>
        private readonly Func<int?>? _activeScriptLimit;
        /// <summary>
        /// Volatile so the writer thread sees the stop flag without taking the lock.
        /// </summary>
        private volatile bool _stop;

        // 待写入的游标（始终归一化为最新值）
        private (long scriptId, int line, int k)? _pending;
        /// <summary>
        /// Time in ticks when the pending slot became non-empty. 0 means no cursor is waiting, and
        /// overwriting the slot does not restart the timer.
        /// </summary>
        private long _pendingSinceUtcTicks;

        /// <summary>存储出错时报告错误信息。</summary>
        public event Action<string>? Faulted;

        /// <summary>
        /// Runs from the constructor after the base tables exist, because it counts rows in
        /// scripts. When script_metadata is absent but scripts already holds rows, it first saves a
        /// full copy of the database. It then creates the library tables.
        /// </summary>
        private void InitLibrarySchema()
        {
            using (SqliteCommand check = _conn.CreateCommand())
            {
                check.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='script_metadata'";
                // The script_metadata table is the marker: it exists only after this method has
                // run once.
                bool libraryMissing = Convert.ToInt64(check.ExecuteScalar()) == 0;
                if (libraryMissing)
                {
                    check.CommandText = "SELECT COUNT(*) FROM scripts";
                    if (Convert.ToInt64(check.ExecuteScalar()) > 0)
                    {
                        // The backup sits beside the database file. Its name is the data source
                        // plus ".before-library-", a UTC timestamp to the millisecond, and ".db",
                        // so repeated runs do not overwrite each other.
                        string backup = _conn.DataSource + ".before-library-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".db";
                        using SqliteConnection backupConnection = new(new SqliteConnectionStringBuilder
                        {
                            DataSource = backup,
                            Pooling = false
                        }.ToString());
                        backupConnection.Open();
                        // Copies the whole current database into the new file before any library
                        // table is added.
                        _conn.BackupDatabase(backupConnection);
                    }
                }
            }
            // IF NOT EXISTS makes this safe on every start. script_material_history is keyed by
            // edit_id, which is the id of the matching script_edits row.
            Exec(@"CREATE TABLE IF NOT EXISTS script_metadata(script_id INTEGER PRIMARY KEY REFERENCES scripts(id), category TEXT NOT NULL DEFAULT '', deleted_at TEXT);
CREATE TABLE IF NOT EXISTS script_materials(script_id INTEGER PRIMARY KEY REFERENCES scripts(id), notes TEXT NOT NULL DEFAULT '', questions TEXT NOT NULL DEFAULT '');
CREATE TABLE IF NOT EXISTS script_material_history(edit_id INTEGER PRIMARY KEY, notes TEXT NOT NULL, questions TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS script_order(script_id INTEGER PRIMARY KEY REFERENCES scripts(id), pinned INTEGER NOT NULL DEFAULT 0, rank INTEGER);
CREATE TABLE IF NOT EXISTS script_edits(id INTEGER PRIMARY KEY AUTOINCREMENT, script_id INTEGER NOT NULL REFERENCES scripts(id), name TEXT NOT NULL, category TEXT NOT NULL, lines_json TEXT NOT NULL, created_at TEXT NOT NULL);");
        }

        /// <summary>
        /// With deleted false it lists live scripts, including those with no metadata row. With
        /// deleted true it lists only scripts soft-deleted within the last 30 days. Pinned scripts
        /// come first, then rank ascending, with -id used when there is no rank. Example: unranked
        /// ids 5 and 7 sort as -5 and -7, so 7 comes first, and both come before any ranked script
        /// because ranks start at 0.
        /// </summary>
        public List<LibraryScript> ListLibrary(bool deleted = false)
        {
            lock (_lock)
            {
                List<LibraryScript> result = [];
                try
                {
                    using SqliteCommand cmd = _conn.CreateCommand();
                    // The WHERE fragment comes from the bool, not from caller text. Cutoff and
                    // deleted_at are both UTC "o" strings, so text comparison matches time order.
                    cmd.CommandText = @"SELECT s.id,s.name,COALESCE(m.category,''),m.deleted_at,COALESCE((SELECT pinned FROM script_order WHERE script_id=s.id),0),s.created_at,(SELECT MAX(created_at) FROM script_edits WHERE script_id=s.id) FROM scripts s LEFT JOIN script_metadata m ON m.script_id=s.id WHERE " + (deleted ? "m.deleted_at >= $cutoff" : "m.deleted_at IS NULL") + " ORDER BY COALESCE((SELECT pinned FROM script_order WHERE script_id=s.id),0) DESC,COALESCE((SELECT rank FROM script_order WHERE script_id=s.id),-s.id),s.id DESC";
                    // The cutoff is 30 days before now. Anything deleted earlier than that drops
                    // out of the trash view.
                    if (deleted) cmd.Parameters.AddWithValue("$cutoff", DateTime.UtcNow.AddDays(-30).ToString("o"));
                    using SqliteDataReader r = cmd.ExecuteReader(); while (r.Read()) result.Add(new(r.GetInt64(0), r.GetString(1), r.GetString(2), r.IsDBNull(3)?null:r.GetString(3), r.GetInt64(4)!=0, DateTime.Parse(r.GetString(5)), r.IsDBNull(6)?null:DateTime.Parse(r.GetString(6))));
                }
                catch (Exception e) { Faulted?.Invoke("稿件列表失败: " + e.Message); }
                // After a failure this returns whatever rows were read before the error, which may
                // be none.
                return result;
            }
        }

        /// <summary>
        /// Blank names and empty line lists are rejected before the database is touched. In one
        /// transaction it copies the current name, category and lines into script_edits, and the
        /// current materials into script_material_history. It then overwrites the script. Unlike
        /// UpdateScript, it adds no script_versions row.
        /// </summary>
        public bool EditScript(long id, string name, string category, IReadOnlyList<string> lines, ScriptMaterials? materials = null)
        {
            if (string.IsNullOrWhiteSpace(name) || lines.Count == 0) return false;
            lock (_lock)
            {
                try
                {
                    using SqliteTransaction tx = _conn.BeginTransaction();
                    using SqliteCommand cmd = _conn.CreateCommand(); cmd.Transaction = tx;
                    // Selects nothing when the id is missing or soft-deleted, so such scripts
                    // cannot be edited.
                    cmd.CommandText = "INSERT INTO script_edits(script_id,name,category,lines_json,created_at) SELECT s.id,s.name,COALESCE(m.category,''),s.lines_json,$time FROM scripts s LEFT JOIN script_metadata m ON m.script_id=s.id WHERE s.id=$id AND m.deleted_at IS NULL";
                    cmd.Parameters.AddWithValue("$time", UtcNow()); cmd.Parameters.AddWithValue("$id", id);
                    // Returning here disposes the transaction without committing, so nothing is
                    // written.
                    if (cmd.ExecuteNonQuery() != 1) return false;
                    // last_insert_rowid() is the script_edits row just added, so this must run
                    // directly after it. Missing materials are stored as empty strings.
                    cmd.CommandText = "INSERT INTO script_material_history(edit_id,notes,questions) SELECT last_insert_rowid(),COALESCE((SELECT notes FROM script_materials WHERE script_id=$id),''),COALESCE((SELECT questions FROM script_materials WHERE script_id=$id),'')";
                    cmd.ExecuteNonQuery();
                    // Cleared because the next statements bind a different parameter set.
                    cmd.Parameters.Clear();
                    // The name is trimmed and the lines are stored as a JSON array, the same form
                    // GetLines deserializes.
                    cmd.Parameters.AddWithValue("$id",id); cmd.Parameters.AddWithValue("$name",name.Trim()); cmd.Parameters.AddWithValue("$lines",JsonSerializer.Serialize(lines));
                    cmd.CommandText="UPDATE scripts SET name=$name,lines_json=$lines WHERE id=$id"; cmd.ExecuteNonQuery(); cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("$id",id); cmd.Parameters.AddWithValue("$category",category.Trim());
                    // The upsert only sets category, so an existing deleted_at is kept.
                    cmd.CommandText="INSERT INTO script_metadata(script_id,category) VALUES($id,$category) ON CONFLICT(script_id) DO UPDATE SET category=$category"; cmd.ExecuteNonQuery();
                    // When materials is null, the stored notes and questions stay as they were.
                    if (materials != null) { cmd.Parameters.Clear(); cmd.Parameters.AddWithValue("$id",id); cmd.Parameters.AddWithValue("$notes",materials.Notes); cmd.Parameters.AddWithValue("$questions",materials.Questions); cmd.CommandText="INSERT INTO script_materials(script_id,notes,questions) VALUES($id,$notes,$questions) ON CONFLICT(script_id) DO UPDATE SET notes=$notes,questions=$questions"; cmd.ExecuteNonQuery(); }
                    tx.Commit(); return true;
                }
                catch (Exception e) { Faulted?.Invoke("编辑稿件失败: " + e.Message); return false; }
            }
        }

        /// <summary>
        /// Soft delete stamps deleted_at, creating the metadata row if needed. Deleting again
        /// re-stamps the time. Restore clears the stamp only for scripts deleted within the last 30
        /// days. The result is true when exactly one row changed.
        /// </summary>
        public bool SetScriptDeleted(long id, bool deleted)
        {
            lock (_lock)
            {
                try
                {
                    using SqliteTransaction tx = _conn.BeginTransaction();
                    // Restoring adds a live script, so the quota is checked inside the same
                    // transaction. Returning early rolls everything back.
                    if (!deleted && QuotaReached(tx)) return false;
                    using SqliteCommand cmd = _conn.CreateCommand(); cmd.Transaction = tx;
                    // For a live script, restore matches no row: deleted_at is NULL, so the
                    // comparison is not true, and the method returns false.
                    cmd.CommandText = deleted
                        ? "INSERT INTO script_metadata(script_id,deleted_at) SELECT id,$now FROM scripts WHERE id=$id ON CONFLICT(script_id) DO UPDATE SET deleted_at=$now"
                        : "UPDATE script_metadata SET deleted_at=NULL WHERE script_id=$id AND deleted_at >= $cutoff";
                    cmd.Parameters.AddWithValue("$id", id);
                    if (deleted) cmd.Parameters.AddWithValue("$now", UtcNow()); else cmd.Parameters.AddWithValue("$cutoff", DateTime.UtcNow.AddDays(-30).ToString("o"));
                    bool changed = cmd.ExecuteNonQuery() == 1; tx.Commit(); return changed;
                }
                catch (Exception e) { Faulted?.Invoke("删除/恢复稿件失败: " + e.Message); return false; }
            }
        }

        /// <summary>
        /// Returns every soft-deleted id regardless of age, unlike ListLibrary(true), which hides
        /// those older than 30 days. null signals a failure, while an empty list means the trash is
        /// empty.
        /// </summary>
        public List<long>? GetTrashIds()
        {
            lock (_lock)
            {
                try
                {
                    using SqliteCommand cmd = _conn.CreateCommand();
                    cmd.CommandText = "SELECT script_id FROM script_metadata WHERE deleted_at IS NOT NULL";
                    using SqliteDataReader r = cmd.ExecuteReader();
                    List<long> ids = [];
                    while (r.Read()) ids.Add(r.GetInt64(0));
                    return ids;
                }
                catch (Exception e) { Faulted?.Invoke("读取回收站失败: " + e.Message); return null; }
            }
        }

        /// <summary>永久清理已确认且仍在回收站中的稿件；返回清理的稿件数，失败返回 null。</summary>
        public int? PurgeTrash(IReadOnlyCollection<long> confirmedIds)
        {
            // An empty set returns 0 without opening a transaction.
            if (confirmedIds.Count == 0) return 0;
            lock (_lock)
            {
                try
                {
                    using SqliteTransaction tx = _conn.BeginTransaction();
                    using SqliteCommand cmd = _conn.CreateCommand(); cmd.Transaction = tx;
                    // This temp table holds the final set of ids. Every delete below works from
                    // it.
                    cmd.CommandText = "CREATE TEMP TABLE trash_purge(id INTEGER PRIMARY KEY)";
                    cmd.ExecuteNonQuery();
                    // OR IGNORE folds duplicate ids, and the deleted_at test drops ids no longer
                    // in the trash. Example: confirmed {4, 4, 9} with 9 restored in the meantime
                    // gives a set of {4}.
                    cmd.CommandText = "INSERT OR IGNORE INTO temp.trash_purge(id)\n"
                        + "SELECT script_id FROM script_metadata WHERE script_id=$id AND deleted_at IS NOT NULL";
                    // One typed parameter is reused, and its value is changed for each id.
                    SqliteParameter idParam = cmd.Parameters.Add("$id", SqliteType.Integer);
                    foreach (long confirmed in confirmedIds) { idParam.Value = confirmed; cmd.ExecuteNonQuery(); }
                    cmd.Parameters.Clear();
                    cmd.CommandText = "SELECT 1 FROM temp.trash_purge WHERE id=$pending";
                    // Checks whether the queued cursor belongs to a script being purged. 0 is used
                    // when nothing is queued, and AUTOINCREMENT ids start at 1.
                    cmd.Parameters.AddWithValue("$pending", _pending.HasValue ? _pending.Value.scriptId : 0L);
                    bool pendingPurged = cmd.ExecuteScalar() != null;
                    cmd.Parameters.Clear();
                    // Child rows go first, because with foreign_keys on, the scripts delete would
                    // fail while rows still reference them. Material history is removed before
                    // script_edits because it is found through the edit ids.
                    cmd.CommandText = "DELETE FROM script_material_history WHERE edit_id IN\n"
                        + "    (SELECT id FROM script_edits WHERE script_id IN (SELECT id FROM temp.trash_purge));\n"
                        + "DELETE FROM script_edits WHERE script_id IN (SELECT id FROM temp.trash_purge);\n"
                        + "DELETE FROM script_versions WHERE script_id IN (SELECT id FROM temp.trash_purge);\n"
                        + "DELETE FROM progress WHERE script_id IN (SELECT id FROM temp.trash_purge);\n"
                        + "DELETE FROM script_materials WHERE script_id IN (SELECT id FROM temp.trash_purge);\n"
                        + "DELETE FROM script_order WHERE script_id IN (SELECT id FROM temp.trash_purge);\n"
                        + "DELETE FROM script_metadata WHERE script_id IN (SELECT id FROM temp.trash_purge);";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "DELETE FROM scripts WHERE id IN (SELECT id FROM temp.trash_purge)";
                    // The number of scripts rows removed is the method's result.
                    int purged = cmd.ExecuteNonQuery();
                    cmd.CommandText = "DROP TABLE temp.trash_purge";
                    cmd.ExecuteNonQuery();
                    tx.Commit();
                    // The cursor is dropped only after commit. A rolled-back purge keeps it, and a
                    // purged script's cursor would break the progress foreign key.
                    if (pendingPurged) { _pending = null; _pendingSinceUtcTicks = 0; }
                    return purged;
                }
                catch (Exception e) { Faulted?.Invoke("永久清理失败: " + e.Message); return null; }
            }
        }

        /// <summary>按稿件查看历史编辑；仅未超过30天的编辑记录可见。</summary>
        public List<ScriptRevision> ListScriptHistory(long id)
        {
            // 先列出历史编辑，再列出旧版本中尚未被编辑记录覆盖的条目，最后按最新发生时间倒序。
            lock (_lock)
            {
                // On failure the list holds whatever was read before the error.
                List<ScriptRevision> result = [];
                try
                {
                    using SqliteCommand cmd = _conn.CreateCommand();
                    // Edit rows keep their positive ids. Version rows get the negated version
                    // number as their id, so the two never collide. Version rows take the script's
                    // current name and category, and any version whose lines match an edit
                    // snapshot is left out.
                    cmd.CommandText = @"SELECT id,name,category,lines_json,created_at FROM script_edits WHERE script_id=$id AND created_at >= $cutoff UNION ALL SELECT -v.version,s.name,COALESCE(m.category,''),v.lines_json,v.created_at FROM script_versions v JOIN scripts s ON s.id=v.script_id LEFT JOIN script_metadata m ON m.script_id=s.id WHERE v.script_id=$id AND v.created_at >= $cutoff AND NOT EXISTS(SELECT 1 FROM script_edits e WHERE e.script_id=v.script_id AND e.lines_json=v.lines_json) ORDER BY created_at DESC,id DESC";
                    cmd.Parameters.AddWithValue("$id", id);
                    // Both parts of the union share this 30-day cutoff.
                    cmd.Parameters.AddWithValue("$cutoff", DateTime.UtcNow.AddDays(-30).ToString("o"));
                    using SqliteDataReader r = cmd.ExecuteReader();
                    while (r.Read()) result.Add(new(r.GetInt64(0), r.GetString(1), r.GetString(2), JsonSerializer.Deserialize<string[]>(r.GetString(3)) ?? [], DateTime.Parse(r.GetString(4))));
                }
                catch (Exception e) { Faulted?.Invoke("历史记录失败: " + e.Message); }
                // Returned even after a failure, so callers cannot tell an error from an empty
                // history.
                return result;
            }
        }

        /// <summary>
        /// This upsert inserts nothing when the id has no scripts row, which gives false. An
        /// existing rank is not changed.
        /// </summary>
        public bool SetPinned(long id, bool pinned)
        {
            lock (_lock)
            {
                try
                {
                    using SqliteCommand cmd = _conn.CreateCommand();
                    cmd.CommandText = "INSERT INTO script_order(script_id,pinned) SELECT id,$pin FROM scripts WHERE id=$id ON CONFLICT(script_id) DO UPDATE SET pinned=$pin";
                    cmd.Parameters.AddWithValue("$id", id); cmd.Parameters.AddWithValue("$pin", pinned ? 1 : 0);
                    return cmd.ExecuteNonQuery() == 1;
                }
                catch (Exception e) { Faulted?.Invoke("置顶失败: " + e.Message); return false; }
            }
        }

        /// <summary>
        /// Moves source to target's position within the live list, but only when both are in the
        /// same pinned group. It then rewrites every rank. Example: [A,B,C,D] moving A onto C
        /// removes A to give [B,C,D] and inserts at 2, giving [B,C,A,D]. Moving D onto B gives
        /// [A,D,B,C].
        /// </summary>
        public bool MoveScript(long source, long target)
        {
            lock (_lock)
            {
                // If listing fails this list is empty, the lookups miss, and the method returns
                // false.
                List<ScriptInfo> ordered = ListScripts();
                int from = ordered.FindIndex(s => s.Id == source), to = ordered.FindIndex(s => s.Id == target);
                if (from < 0 || to < 0 || ordered[from].Pinned != ordered[to].Pinned) return false;
                ScriptInfo moved = ordered[from]; ordered.RemoveAt(from); ordered.Insert(Math.Min(to, ordered.Count), moved);
                try
                {
                    using SqliteTransaction tx = _conn.BeginTransaction();
                    // Ranks 0 to n-1 cover all live scripts, pinned and unpinned, in one
                    // numbering. The pinned value is written only when a row is created.
                    // Afterwards a newly saved script has no rank and sorts by its negative id,
                    // ahead of ranked scripts in its group.
                    for (int i = 0; i < ordered.Count; i++) { using SqliteCommand cmd = _conn.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = "INSERT INTO script_order(script_id,pinned,rank) VALUES($id,$pin,$rank) ON CONFLICT(script_id) DO UPDATE SET rank=$rank"; cmd.Parameters.AddWithValue("$id", ordered[i].Id); cmd.Parameters.AddWithValue("$pin", ordered[i].Pinned ? 1 : 0); cmd.Parameters.AddWithValue("$rank", i); cmd.ExecuteNonQuery(); }
                    tx.Commit(); return true;
                }
                catch (Exception e) { Faulted?.Invoke("排序失败: " + e.Message); return false; }
            }
        }

        public ScriptMaterials GetMaterials(long id)
        {
            // A missing row and a failure both give empty strings. Only Faulted tells the two
            // apart.
            lock (_lock) try { using SqliteCommand cmd=_conn.CreateCommand(); cmd.CommandText="SELECT notes,questions FROM script_materials WHERE script_id=$id"; cmd.Parameters.AddWithValue("$id",id); using SqliteDataReader r=cmd.ExecuteReader(); return r.Read()?new(r.GetString(0),r.GetString(1)):new("",""); } catch (Exception e) { Faulted?.Invoke("读取稿件资料失败: "+e.Message); return new("",""); }
        }

        /// <summary>
        /// Restores a revision through EditScript, so the current state is first recorded as a new
        /// edit and can itself be restored. The materials snapshot is looked up by revision id.
        /// Negative version ids find none, and the current materials are then kept.
        /// </summary>
        public bool RestoreRevision(long id, ScriptRevision revision)
        {
            lock (_lock)
            {
                ScriptMaterials? materials = null;
                using (SqliteCommand cmd = _conn.CreateCommand())
                {
                    // This lookup is outside any try, so its errors reach the caller instead of
                    // Faulted.
                    cmd.CommandText = "SELECT notes,questions FROM script_material_history WHERE edit_id=$id";
                    cmd.Parameters.AddWithValue("$id", revision.Id);
                    using SqliteDataReader r = cmd.ExecuteReader();
                    if (r.Read()) materials = new(r.GetString(0), r.GetString(1));
                }
                return EditScript(id, revision.Name, revision.Category, revision.Lines, materials);
            }
        }

        /// <summary>打开数据库并建表；启用 WAL。</summary>
        public ScriptStore(string dbPath, Func<int?>? activeScriptLimit = null)
        {
            // Kept as a delegate and read on each check, so the limit can change while the store
            // is open.
            _activeScriptLimit = activeScriptLimit;
            // SQLite 不会创建缺失的父目录，先确保目录存在。
            string full = Path.GetFullPath(dbPath);
            string? dir = Path.GetDirectoryName(full);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // With pooling off, disposing _conn closes the file itself.
            var csb = new SqliteConnectionStringBuilder
            {
                DataSource = full,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = false,
            };
            _conn = new SqliteConnection(csb.ToString());
            _conn.Open();
            Exec(@"
PRAGMA journal_mode=WAL;
PRAGMA synchronous=NORMAL;
PRAGMA busy_timeout=3000;
PRAGMA foreign_keys=ON;

CREATE TABLE IF NOT EXISTS scripts(
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    name        TEXT    NOT NULL,
    lines_json  TEXT    NOT NULL,
    created_at  TEXT    NOT NULL
);

CREATE TABLE IF NOT EXISTS script_versions(
    script_id   INTEGER NOT NULL REFERENCES scripts(id) ON DELETE CASCADE,
    version     INTEGER NOT NULL,
    lines_json  TEXT    NOT NULL,
    created_at  TEXT    NOT NULL,
    PRIMARY KEY(script_id, version)
);

CREATE TABLE IF NOT EXISTS progress(
    script_id   INTEGER PRIMARY KEY REFERENCES scripts(id) ON DELETE CASCADE,
    line        INTEGER NOT NULL,
    k           INTEGER NOT NULL,
    updated_at  TEXT    NOT NULL
);");
            // Must follow the base tables, because it counts rows in scripts and its new tables
            // reference it.
            InitLibrarySchema();

            // A background thread, so it does not keep the process alive. Dispose stops it through
            // _stop and _pulse.
            _writer = new Thread(WriterLoop) { IsBackground = true, Name = "WelroRex.Storage" };
            _writer.Start();
        }

        // ================= 稿件 =================
        public long SaveScript(string name, IReadOnlyList<string> lines, string category = "", ScriptMaterials? materials = null)
        {
            // Serialized before taking the lock, so the JSON work does not hold up other callers.
            string linesJson = JsonSerializer.Serialize(lines);
            var at = UtcNow();
            lock (_lock)
            {
                try
                {
                    using var tx = _conn.BeginTransaction();
                    // 0 means nothing was saved, because real ids start at 1. A failure below also
                    // returns 0.
                    if (QuotaReached(tx)) return 0;
                    long id;
                    using (var cmd = _conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = "INSERT INTO scripts(name, lines_json, created_at) VALUES($n,$l,$t);";
                        cmd.Parameters.AddWithValue("$n", name);
                        cmd.Parameters.AddWithValue("$l", linesJson);
                        cmd.Parameters.AddWithValue("$t", at);
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "SELECT last_insert_rowid();";
                        // Read inside the same transaction, so it is the id of the row just
                        // inserted.
                        id = (long)(cmd.ExecuteScalar() ?? 0L);
                    }
                    // The new content is recorded as version 1. UpdateScript continues numbering
                    // from the highest version.
                    InsertVersion(tx, id, 1, linesJson, at);
                    // A blank category creates no metadata row; ListLibrary reads a missing row as
                    // the empty category.
                    if (!string.IsNullOrWhiteSpace(category)) { using var c = _conn.CreateCommand(); c.Transaction = tx; c.CommandText = "INSERT INTO script_metadata(script_id,category) VALUES($id,$category)"; c.Parameters.AddWithValue("$id", id); c.Parameters.AddWithValue("$category", category.Trim()); c.ExecuteNonQuery(); }
                    if (materials != null) { using var c = _conn.CreateCommand(); c.Transaction = tx; c.CommandText = "INSERT INTO script_materials(script_id,notes,questions) VALUES($id,$notes,$questions)"; c.Parameters.AddWithValue("$id", id); c.Parameters.AddWithValue("$notes", materials.Notes); c.Parameters.AddWithValue("$questions", materials.Questions); c.ExecuteNonQuery(); }
                    tx.Commit();
                    return id;
                }
                catch (Exception e)
                {
                    Faulted?.Invoke("保存稿件失败: " + e.Message);
                    return 0;
                }
            }
        }

        /// <summary>改稿：旧内容写入编辑历史与版本表，再更新稿件，全部在同一事务内。</summary>
        public bool UpdateScript(long id, IReadOnlyList<string> lines)
        {
            // Unlike EditScript, this neither checks names or empty lists nor changes name or
            // category.
            string linesJson = JsonSerializer.Serialize(lines);
            var at = UtcNow();
            lock (_lock)
            {
                try
                {
                    using var tx = _conn.BeginTransaction();
                    using (var cmd = _conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // Both inserts read scripts before the UPDATE below, so they store the old
                        // lines. Example: existing versions 1 and 2 give a new version 3 holding
                        // the pre-edit content. This edit records no material history row.
                        cmd.CommandText = "INSERT INTO script_edits(script_id,name,category,lines_json,created_at) SELECT s.id,s.name,COALESCE(m.category,''),s.lines_json,$t FROM scripts s LEFT JOIN script_metadata m ON m.script_id=s.id WHERE s.id=$id;\n"
                            + "INSERT INTO script_versions(script_id, version, lines_json, created_at)\n"
                            + "SELECT id, (SELECT COALESCE(MAX(version),0) FROM script_versions WHERE script_id=$id) + 1,\n"
                            + "       lines_json, $t\n"
                            + "FROM scripts WHERE id=$id;";
                        cmd.Parameters.AddWithValue("$id", id);
                        cmd.Parameters.AddWithValue("$t", at);
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "UPDATE scripts SET lines_json=$l WHERE id=$id;";
                        // Parameters build up on the command: $id and $t stay bound, and $l is
                        // added for the UPDATE.
                        cmd.Parameters.AddWithValue("$l", linesJson);
                        cmd.ExecuteNonQuery();
                    }
                    tx.Commit();
                    return true;
                }
                catch (Exception e)
                {
                    Faulted?.Invoke("更新稿件失败: " + e.Message);
                    return false;
                }
            }
        }

        public string[]? GetLines(long id)
        {
            lock (_lock)
            {
                try
                {
                    using var cmd = _conn.CreateCommand();
                    cmd.CommandText = "SELECT lines_json FROM scripts WHERE id=$id;";
                    cmd.Parameters.AddWithValue("$id", id);
                    // A missing row makes ExecuteScalar return null, and this method then returns
                    // null.
                    if (cmd.ExecuteScalar() is not string json) return null;
                    // JSON text "null" would also come back as null here.
                    return JsonSerializer.Deserialize<string[]>(json);
                }
                catch (Exception e)
                {
                    Faulted?.Invoke("读取稿件失败: " + e.Message);
                    return null;
                }
            }
        }

        public List<ScriptInfo> ListScripts()
        {
            var list = new List<ScriptInfo>();
            lock (_lock)
            {
                try
                {
                    using var cmd = _conn.CreateCommand();
                    // Live means no metadata row with deleted_at set. The fourth column counts
                    // stored versions. The order matches ListLibrary, which MoveScript relies on
                    // for its indexes.
                    cmd.CommandText =
                        "SELECT s.id, s.name, s.created_at,\n"
                        + "       (SELECT COUNT(*) FROM script_versions v WHERE v.script_id = s.id), COALESCE((SELECT pinned FROM script_order WHERE script_id=s.id),0), (SELECT MAX(created_at) FROM script_edits WHERE script_id=s.id)\n"
                        + "FROM scripts s WHERE NOT EXISTS(SELECT 1 FROM script_metadata m WHERE m.script_id=s.id AND m.deleted_at IS NOT NULL) ORDER BY COALESCE((SELECT pinned FROM script_order WHERE script_id=s.id),0) DESC, COALESCE((SELECT rank FROM script_order WHERE script_id=s.id),-s.id),s.id DESC;";
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        list.Add(new ScriptInfo(
                            r.GetInt64(0), r.GetString(1),
                            DateTime.Parse(r.GetString(2)), r.GetInt32(3), r.GetInt64(4)!=0, r.IsDBNull(5)?null:DateTime.Parse(r.GetString(5))));
                    }
                }
                catch (Exception e)
                {
                    Faulted?.Invoke("列出稿件失败: " + e.Message);
                }
            }
            // Empty after a failure, the same as when no scripts exist.
            return list;
        }

        // ================= 游标（节流）=================
        /// <summary>仅入队；不落盘。由写入线程节流落盘。</summary>
        public void SaveProgress(long scriptId, int line, int k)
        {
            lock (_lock)
            {
                // There is one slot for all scripts. A newer position, even for another script,
                // replaces the waiting one before it is written.
                _pending = (scriptId, line, k);
                // The delay runs from the first queued cursor, so steady scrolling still writes
                // about once per FlushIntervalMs.
                if (_pendingSinceUtcTicks == 0) _pendingSinceUtcTicks = DateTime.UtcNow.Ticks;
            }
            // Set after releasing the lock, so the woken writer can take it at once.
            _pulse.Set();
        }

        public (int line, int k)? GetProgress(long scriptId)
        {
            lock (_lock)
            {
                try
                {
                    using var cmd = _conn.CreateCommand();
                    cmd.CommandText = "SELECT line, k FROM progress WHERE script_id=$id;";
                    cmd.Parameters.AddWithValue("$id", scriptId);
                    using var r = cmd.ExecuteReader();
                    // null when no cursor has ever been written. A cursor still pending in memory
                    // is not visible here until it is flushed.
                    if (!r.Read()) return null;
                    return (r.GetInt32(0), r.GetInt32(1));
                }
                catch (Exception e)
                {
                    Faulted?.Invoke("读取游标失败: " + e.Message);
                    return null;
                }
            }
        }

        /// <summary>立即把待写游标落盘。</summary>
        public void Flush() => WritePendingNow();

        // ================= 写入线程 =================
        private void WriterLoop()
        {
            // 节流：游标首次入队满 1 秒后再落盘，期间的新游标只覆盖待写值。
            while (!_stop)
            {
                // The 200 ms timeout lets the loop see _stop even when no pulse comes.
                _pulse.WaitOne(200);
                if (_stop || !_pending.HasValue) continue;
                // Example: a cursor queued 300 ms ago gives 1000 - 300 = 700 ms more sleep. Newer
                // cursors queued during that sleep are written with it.
                long remainingMs = FlushIntervalMs - (DateTime.UtcNow.Ticks - _pendingSinceUtcTicks) / TimeSpan.TicksPerMillisecond;
                if (remainingMs > 0 && !_stop) Thread.Sleep(TimeSpan.FromMilliseconds(remainingMs));
                // Takes the lock and writes whatever is pending at that moment, which may be newer
                // than what woke the loop.
                WritePendingNow();
            }
        }

        private void WritePendingNow(bool throwOnError = false)
        {
            lock (_lock)
            {
                // The slot is taken and cleared under the lock, so a SaveProgress arriving later
                // starts a fresh slot and timer.
                var p = _pending;
                _pending = null;
                _pendingSinceUtcTicks = 0;
                if (!p.HasValue) return;
                try
                {
                    using var cmd = _conn.CreateCommand();
                    cmd.CommandText =
                        "INSERT INTO progress(script_id, line, k, updated_at)\n"
                        + "VALUES($id,$l,$k,$t)\n"
                        + "ON CONFLICT(script_id) DO UPDATE SET line=$l, k=$k, updated_at=$t;";
                    cmd.Parameters.AddWithValue("$id", p.Value.scriptId);
                    cmd.Parameters.AddWithValue("$l", p.Value.line);
                    cmd.Parameters.AddWithValue("$k", p.Value.k);
                    cmd.Parameters.AddWithValue("$t", UtcNow());
                    cmd.ExecuteNonQuery();
                } catch (Exception e) {
                    // 写入失败：未停止时放回待写队列，稍后重试，避免丢掉最后的阅读位置。
                    if (!_stop) { _pending = p; _pendingSinceUtcTicks = DateTime.UtcNow.Ticks; }
                    // Only BackupTo asks for the throw. Every other caller gets Faulted instead.
                    if (throwOnError) throw;
                    Faulted?.Invoke("游标落盘失败: " + e.Message);
                }
            }
        }

        /// <summary>返回 true 表示未删除的稿件数已达上限。</summary>
        public bool ScriptQuotaReached()
        {
            // A database error reads as the quota not being reached.
            lock (_lock)
                try { return QuotaReached(null); }
                catch (SqliteException) { return false; }
        }

        private bool QuotaReached(SqliteTransaction? tx)
        {
            // No delegate, or a null limit, means the quota never applies.
            if (_activeScriptLimit?.Invoke() is not { } limit) return false;
            using SqliteCommand count = _conn.CreateCommand(); count.Transaction = tx;
            // Soft-deleted scripts do not count toward the limit.
            count.CommandText = "SELECT COUNT(*) FROM scripts s WHERE NOT EXISTS(SELECT 1 FROM script_metadata m WHERE m.script_id=s.id AND m.deleted_at IS NOT NULL);";
            // Example: limit 20 with 20 live scripts gives true, so SaveScript and restore are
            // refused.
            return Convert.ToInt64(count.ExecuteScalar()) >= limit;
        }

        /// <summary>先落盘待写游标，再把数据库在线备份到指定文件。</summary>
        public void BackupTo(string path)
        {
            lock (_lock)
            {
                // Throws when the cursor cannot be written, so no backup is taken without it.
                // Holding the lock keeps other writes out until the copy is done.
                WritePendingNow(throwOnError: true);
                using var dest = new SqliteConnection(new SqliteConnectionStringBuilder
                {
                    DataSource = path,
                    Pooling = false,
                }.ToString());
                dest.Open();
                // Errors here reach the caller; they are not reported through Faulted.
                _conn.BackupDatabase(dest);
            }
        }

        // ================= 基础 =================
        private void InsertVersion(SqliteTransaction? tx, long id, int version, string json, string at)
        {
            using var cmd = _conn.CreateCommand();
            cmd.Transaction = tx;
            // OR REPLACE overwrites any row with the same script_id and version.
            cmd.CommandText = "INSERT OR REPLACE INTO script_versions(script_id, version, lines_json, created_at)\n"
                + "VALUES($id,$v,$l,$t);";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$v", version);
            cmd.Parameters.AddWithValue("$l", json);
            cmd.Parameters.AddWithValue("$t", at);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs raw SQL with no parameters. The constructor passes several statements in one
        /// string.
        /// </summary>
        private void Exec(string sql)
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Round-trip format on UTC has a fixed width and a Z suffix, so stored times compare
        /// correctly as text against the 30-day cutoffs.
        /// </summary>
        private static string UtcNow() => DateTime.UtcNow.ToString("o");

        public void Dispose()
        {
            // Set before the pulse so that the woken writer leaves its loop.
            _stop = true;
            _pulse.Set();
            try
            {
                // Final write of the pending cursor. With _stop set, a failed write is not put
                // back in the slot.
                WritePendingNow();
            } catch { /* 关闭路径不抛 */ }
            lock (_lock)
            {
                // Taken under the lock so that no other locked call is using the connection when
                // it closes.
                try { _conn.Dispose(); } catch { /* 关闭路径不抛 */ }
            }
            _pulse.Dispose();
        }
    }
}
