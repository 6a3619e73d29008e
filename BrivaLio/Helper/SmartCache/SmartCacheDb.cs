/*
 * Keeps a SQLite file in the application base directory with two tables: SmartCache maps each fqdn
 * to ipv4/ipv6 text and an updateTime in Unix seconds, and SmartCacheSql holds queued SQL text
 * under increasing ids. TryOpenOrCreate must run first; it opens the connection, creates the
 * schema for a new file and sets isOpened, which the write methods check before touching the
 * connection. Rows arrive three ways: a server CSV that replaces the whole table, an incremental
 * server response of deletes and inserts, and per-domain upserts from observed DNS answers. They
 * leave either as rows or as paged INSERT text, and the SmartCacheSql queue is read and trimmed by
 * id as a cursor. Close releases the connection.
 */
namespace BrivaLio.Helper.SmartCache
{
    using System;
    using System.Collections.Generic;
    using System.Data.SQLite;
    using System.IO;
    using System.Linq;
    using System.Text;
    using BrivaLio.Entity;

    public class SmartCacheDb
    {
        /// <summary>
        ///  like smartcache.db as default
        /// </summary>
        private string dbname;

        private SQLiteConnection connection;

        /// <summary>
        /// Set true only after Open and any schema creation succeed. The write methods throw while
        /// it is false, but the read methods and RawSql use the connection without checking it.
        /// </summary>
        public bool isOpened { get; set; }

        /// <param name="dbname">smartcache.db</param>
        public SmartCacheDb(string dbname = "smartcache.db")
        {
            this.dbname = dbname;
            this.isOpened = false;
        }

        /// <summary>
        ///  full path to *.db
        /// </summary>
        /// <returns></returns>
        protected virtual string DbFileName()
        {
            // Virtual so a subclass can point at another file; the path is built from the
            // application base directory, not the current working directory.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dbname);
        }

        public void CreateDatabase()
        {
            // create database and table
            using (SQLiteCommand command = this.connection.CreateCommand())
            {
                // Both tables are dropped first, so running this on a populated file erases it.
                // UNIQUE('fqdn') is what the "on conflict(fqdn)" upsert needs, and IXUpdateTime
                // serves the updateTime range delete in DeleteOldRecords.
                command.CommandText = "DROP TABLE IF EXISTS SmartCache;" +
                                      "CREATE TABLE 'SmartCache' ('id'	INTEGER primary key AUTOINCREMENT,'fqdn'	TEXT,'ipv4'	TEXT,'ipv6'	TEXT,'updateTime' INTEGER not null default 0,UNIQUE('fqdn'));" +
                                      "DROP TABLE IF EXISTS SmartCacheSql;" +
                                      "CREATE TABLE 'SmartCacheSql' ('id'	INTEGER primary key AUTOINCREMENT,'sql'	TEXT);" +
                                      "CREATE INDEX 'IXUpdateTime' ON 'SmartCache' ('updateTime'DESC);";
                command.ExecuteNonQuery();

                // to increase performance, we are going to use WAL
                command.CommandText = "PRAGMA journal_mode=WAL;";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns true only when the file already existed and opened cleanly. A new file that was
        /// created successfully returns false while isOpened becomes true, so callers must read
        /// isOpened, not the return value, to know whether the database is usable.
        /// </summary>
        public virtual bool TryOpenOrCreate()
        {
            string filePath = this.DbFileName();
            // Checked before Open because opening a missing file creates it, which would hide that
            // the schema still has to be built.
            Boolean exists = File.Exists(filePath);
            string connectionString = "URI=file:" + filePath;

            this.isOpened = false;
            try
            {
                this.connection = new SQLiteConnection(connectionString);
                this.connection.Open();

                if (!exists)
                {
                    this.CreateDatabase();
                }

                this.isOpened = true;
            }
            catch (Exception ex)
            {
                Logger.Error("smartcachedb open failed " + filePath + " with error:" + ex.GetAllMessages());
                // Forces a false result so a failed open is never reported as an existing
                // database.
                exists = false;
                try
                {
                    // Removing the main and side files lets the next TryOpenOrCreate start from an
                    // empty file and build a fresh schema.
                    this.DeleteFiles();
                }
                catch (Exception ex2)
                {
                    Logger.Error("smartcachedb delete failed " + filePath + " with error:" + ex2.GetAllMessages());
                }
            }

            return exists;
        }

        /// <summary>
        /// Does nothing unless isOpened is true; after it, every write method throws until
        /// TryOpenOrCreate runs again.
        /// </summary>
        public virtual void Close(Boolean throwException = true)
        {
            if (isOpened)
            {
                this.connection.Close();
                this.connection.Dispose();
                this.isOpened = false;
            }
        }
        /// <summary>
        /// Deletes every file in the base directory whose name starts with dbname. The File.Exists
        /// check skips entries that vanished between listing and deleting.
        /// </summary>
        public virtual void DeleteFiles()
        {
            var files = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, dbname + "*");
            foreach (var f in files)
            {
                if (File.Exists(f))
                {
                    File.Delete(f);
                }
            }
        }

        /// <summary>
        /// Copies only the main database file, and only when it exists; File.Copy without the
        /// overwrite flag throws if dest is already present.
        /// </summary>
        public virtual void CopyTo(String dest)
        {
            string filePath = this.DbFileName();
            if (File.Exists(filePath))
            {
                File.Copy(filePath, dest);
            }
        }

        /// <summary>
        /// Items with Operation 3 are deleted by SmartCacheId. All other items are reduced to one
        /// per fqdn (the first wins), their old rows are removed by fqdn and by id, and they are
        /// re-inserted with id and fqdn only. That leaves ipv4 and ipv6 null and updateTime at its
        /// default 0, which DeleteOldRecords treats as expired. All statements run as one command
        /// text.
        /// </summary>
        public virtual void CheckAndUpdateSmartCache(SmartCacheSearchResponse response)
        {
            if (!this.isOpened)
            {
                throw new ApplicationException("db is not opened");
            }

            // An empty item list returns before any SQL is built.
            if (response.Items.Count == 0)
            {
                return;
            }

            using (SQLiteCommand command = this.connection.CreateCommand())
            {
                StringBuilder sql = new StringBuilder();

                List<SmartCacheSearchItem> deleteOnId = response.Items.Where(x => x.Operation == 3).ToList();
                if (deleteOnId.Count > 0)
                {
                    sql.Append($"delete from SmartCache where id in ({string.Join(",", deleteOnId.Select(x => x.SmartCacheId))});\n");
                }

                List<SmartCacheSearchItem> nonditems = response.Items.Where(x => x.Operation != 3).ToList();
                List<SmartCacheSearchItem> insertOnly = nonditems.GroupBy(x => x.fqdn).Select(x => x.First()).ToList();
                if (insertOnly.Count > 0)
                {
                    // Clearing by fqdn and then by id before the insert keeps both the UNIQUE fqdn
                    // and the primary key from colliding. For example, {7,"x.com",op 1} and
                    // {8,"x.com",op 2} keep only id 7: rows with fqdn 'x.com' or id 7 are deleted,
                    // then (7,'x.com') is inserted.
                    sql.Append($"delete from SmartCache where fqdn in ({string.Join(",", insertOnly.Select(x => "'" + this.PrepareForSql(x.fqdn) + "'"))});\n");
                    sql.Append($"delete from SmartCache where id in ({string.Join(",", insertOnly.Select(x => x.SmartCacheId))});\n");
                    IEnumerable<string> insertTuples = insertOnly.Select(x => $"({x.SmartCacheId},'{this.PrepareForSql(x.fqdn)}')");
                    sql.Append($"insert into SmartCache (id,fqdn) values {string.Join(",", insertTuples)};\n");
                }

                command.CommandText = sql.ToString();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Empties both tables but keeps the schema. The AUTOINCREMENT counters are not reset, so
        /// new SmartCacheSql ids continue above the old ones.
        /// </summary>
        internal void Truncate()
        {
            if (!this.isOpened)
            {
                throw new ApplicationException("db is not opened");
            }

            using (SQLiteCommand command = this.connection.CreateCommand())
            {
                StringBuilder sql = new StringBuilder();
                sql.Append("delete From SmartCache;\n");
                sql.Append("delete From SmartCacheSql;\n");
                command.CommandText = sql.ToString();
                command.ExecuteNonQuery();
            }
        }

        internal void DeleteOldRecords()
        {
            if (!this.isOpened)
            {
                throw new ApplicationException("db is not opened");
            }

            using (SQLiteCommand command = this.connection.CreateCommand())
            {
                StringBuilder sql = new StringBuilder();
                // The cutoff is now minus three days in Unix seconds. Rows still at updateTime 0,
                // such as those added by CheckAndUpdateSmartCache or the bulk insert, always fall
                // below it.
                sql.Append($"delete from SmartCache where updateTime<{DateTimeOffset.UtcNow.AddDays(-3).ToUnixTimeSeconds()};\n");
                command.CommandText = sql.ToString();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Replaces both tables with the CSV contents. Each line is split on response.Seperator
        /// with empty fields dropped; lines with fewer than two fields are skipped and fields past
        /// the second are ignored. A non-numeric id makes Convert.ToInt64 throw after the tables
        /// have already been cleared. With separator "|", "1|A.com\n2|a.com\n3" gives one row
        /// (1,'a.com'): line "3" is skipped and the duplicate cleaned fqdn keeps the first id.
        /// </summary>
        public virtual void TruncateAndBulkInsertSmartCache(SmartCacheBulkResponse response)
        {
            if (!this.isOpened)
            {
                throw new ApplicationException("db is not opened");
            }

            using (SQLiteCommand command = this.connection.CreateCommand())
            {
                StringBuilder sql = new StringBuilder();
                sql.Append("delete From SmartCache;\n");
                sql.Append("delete From SmartCacheSql;\n");
                command.CommandText = sql.ToString();
                command.ExecuteNonQuery();

                command.Parameters.Clear();
                sql.Clear();
                var insertOnly = response.Csv.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                            .Select(x =>
                                            {
                                                string[] separatedArray = x.Split(new string[] { response.Seperator }, StringSplitOptions.RemoveEmptyEntries);
                                                if (separatedArray.Length > 1)
                                                {
                                                    return new { id = Convert.ToInt64(separatedArray[0]), fqdn = this.PrepareForSql(separatedArray[1]) };
                                                }
                                                else
                                                {
                                                    return null;
                                                }
                                            })
                                            .Where(x => x != null)
                                            .GroupBy(x => x.fqdn)
                                            .Select(x => x.First())
                                            .ToList();

                // Each statement inserts up to 1,000,000 rows with a 600-second timeout. pageSkip
                // advances before the empty check, and the method leaves only through the return
                // once a page comes back empty.
                int pageSkip = 0;
                int pageSize = 1000000;

                // distinct fqdn and insert data
                while (true)
                {
                    sql.Clear();
                    var insertOnlyPage = insertOnly.Skip(pageSkip * pageSize).Take(pageSize).ToList();

                    pageSkip++;
                    if (insertOnlyPage.Count == 0)
                    {
                        return;
                    }

                    List<string> insertTuples = insertOnlyPage.Select(x => $"({x.id},'{x.fqdn}')").ToList();
                    if (insertTuples.Count > 0)
                    {
                        sql.Append("insert into SmartCache (id,fqdn) values ");
                        sql.Append(string.Join(",", insertTuples));
                        sql.Append(";\n");
                        command.CommandTimeout = 600;
                        command.CommandText = sql.ToString();
                        command.ExecuteNonQuery();
                        command.Parameters.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Removes single quotes, semicolons and spaces and lowercases the text, so "Ex am;ple.COM"
        /// becomes "example.com"; a null argument throws.
        /// </summary>
        private string PrepareForSql(string val)
        {
            return val.Replace("'", "").Replace(";", "").Replace("'", "").Replace(" ", "").ToLower();
        }

        public virtual int CheckAndUpdateDnsPacketSmartCache(UpdateItem updateItem)
        {
            if (!this.isOpened)
            {
                throw new ApplicationException("db is not opened");
            }

            using (SQLiteCommand command = this.connection.CreateCommand())
            {
                StringBuilder sql = new StringBuilder();

                string domain = this.PrepareForSql(updateItem.Domain);
                string ip = this.PrepareForSql(updateItem.Ips);

                sql.Append("insert into SmartCache(fqdn,ipv4,ipv6,updateTime) values(@fqdn,@ipv4,@ipv6,@updateTime)");
                sql.Append($"on conflict(fqdn) do update set {(updateItem.RecordType == "a" ? "ipv4" : "ipv6")}=@ip, updateTime=@updateTime where fqdn=@fqdn and ({(updateItem.RecordType == "a" ? "ipv4" : "ipv6")} is null or {(updateItem.RecordType == "a" ? "ipv4" : "ipv6")}!=@ip) ;\n");

                command.CommandText = sql.ToString();
                command.Parameters.AddWithValue("@fqdn", domain);
                command.Parameters.AddWithValue("@ipv4", updateItem.RecordType == "a" ? ip : string.Empty);
                command.Parameters.AddWithValue("@ipv6", updateItem.RecordType == "a" ? string.Empty : ip);
                command.Parameters.AddWithValue("@ip", ip);
                command.Parameters.AddWithValue("@updateTime", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                var result = command.ExecuteNonQuery();
                command.Parameters.Clear();

                return result;
            }
        }

        /// <summary>
        /// Deletes the row for the cleaned domain; since fqdn is UNIQUE, the result is 0 or 1.
        /// </summary>
        internal int CheckAndDeleteDnsPacketSmartCache(UpdateItem updateItem)
        {
            if (!this.isOpened)
            {
                throw new ApplicationException("db is not opened");
            }

            using (SQLiteCommand command = this.connection.CreateCommand())
            {
                StringBuilder sql = new StringBuilder();

                sql.Append("delete from SmartCache where fqdn=@fqdn;\n");

                command.CommandText = sql.ToString();
                command.Parameters.AddWithValue("@fqdn", this.PrepareForSql(updateItem.Domain));
                var result = command.ExecuteNonQuery();
                command.Parameters.Clear();

                return result;
            }
        }

        /// <summary>
        /// Returns the next queued entry whose id is above from, formatted as "id\nsql" so the
        /// caller can split off the id at the first newline and pass it back as the next from;
        /// returns null when nothing is left.
        /// </summary>
        public virtual string GetSmartCacheSql(long from)
        {
            using (SQLiteCommand command = this.connection.CreateCommand())
            {
                command.CommandText = $"select id,sql from SmartCacheSql where id>{from} limit 1";
                SQLiteDataReader reader = command.ExecuteReader();

                if (!reader.HasRows)
                {
                    reader.Close();
                    return null;
                }

                reader.Read();
                long id = reader.GetInt64(0);
                string c = reader.GetString(1);
                reader.Close();

                return $"{id}\n{c}";
            }
        }

        /// <summary>
        /// Gives the highest queued id, with 0 meaning the queue is empty.
        /// </summary>
        public virtual long GetMaxSmartCacheSql()
        {
            using (SQLiteCommand command = this.connection.CreateCommand())
            {
                command.CommandText = "select max(id) from SmartCacheSql";
                SQLiteDataReader reader = command.ExecuteReader();

                long max = 0;
                // max(id) over an empty table yields one null row, which leaves max at 0.
                while (reader.Read())
                {
                    if (!reader.IsDBNull(0))
                        max = reader.GetInt64(0);
                }

                reader.Read();
                reader.Close();
                return max;
            }
        }

        /// <summary>
        /// Loads every row into memory. ipv4 and ipv6 nulls become null, while fqdn is read with
        /// GetString, which expects it to be non-null.
        /// </summary>
        public virtual List<SmartCacheItem> GetAllSmartCacheItems()
        {
            using (SQLiteCommand command = this.connection.CreateCommand())
            {
                command.CommandText = $"select id,fqdn,ipv4,ipv6 from SmartCache";
                SQLiteDataReader reader = command.ExecuteReader();

                var items = new List<SmartCacheItem>();
                while (reader.Read())
                {
                    items.Add(new SmartCacheItem
                    {
                        Id = reader.GetInt64(0),
                        Fqdn = reader.GetString(1),
                        Ipv4 = reader.IsDBNull(2) ? null : reader.GetString(2),
                        Ipv6 = reader.IsDBNull(3) ? null : reader.GetString(3),
                    });
                }

                reader.Close();

                return items;
            }
        }

        /// <summary>
        /// Builds one page of INSERT text. Page 0 is prefixed with deletes of both tables so
        /// whoever runs it starts from empty. The Select rewrites Fqdn on the caller's objects in
        /// place before empty names are filtered out. With 2500 items and pageSize 1000, pages 0–2
        /// yield 1000, 1000 and 500 tuples, and page 3 returns an empty string, which also happens
        /// for page 0 when nothing is left, so no deletes are emitted then.
        /// </summary>
        public virtual string GetAllSmartCacheItemsSql(List<SmartCacheItem> items, int page, int pageSize)
        {
            var prepared = items.Select(x =>
            {
                x.Fqdn = this.PrepareForSql(x.Fqdn);
                return x;
            }).Where(x => !string.IsNullOrEmpty(x.Fqdn));

            StringBuilder sqlSb = new StringBuilder();

            if (page == 0)
            {
                sqlSb.Append("delete From SmartCache;\n");
                sqlSb.Append("delete From SmartCacheSql;\n");
            }

            sqlSb.Append("insert into SmartCache (id,fqdn,ipv4,ipv6) values ");
            var insert = prepared.Skip(page * pageSize).Take(pageSize)
                .Select(x =>
                {
                    return $"({x.Id},'{x.Fqdn}','{(string.IsNullOrEmpty(x.Ipv4) ? string.Empty : x.Ipv4)}','{(string.IsNullOrEmpty(x.Ipv6) ? string.Empty : x.Ipv6)}')";
                });

            if (insert.Count() == 0)
            {
                return string.Empty;
            }

            string join = string.Join(",", insert);
            sqlSb.Append(join + "\n");

            return sqlSb.ToString();
        }

        /// <summary>
        /// Removes queued entries strictly below from; the entry with id equal to from stays.
        /// </summary>
        public virtual void DeleteSmartCacheSql(long from)
        {
            using (SQLiteCommand command = this.connection.CreateCommand())
            {
                command.CommandText = $"delete from SmartCacheSql where id<{from}";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs the text as given on the current connection, without the isOpened check.
        /// </summary>
        public void RawSql(string sql)
        {
            using (SQLiteCommand command = this.connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// RecordType "a" selects the ipv4 column in the upsert; anything else selects ipv6.
        /// </summary>
        public class UpdateItem
        {
            public String Domain { get; set; }

            public String Ips { get; set; }

            public String RecordType { get; set; }
        }

        public class SmartCacheItem
        {
            public long Id { get; set; }

            public String Fqdn { get; set; }

            public String Ipv4 { get; set; }

            public String Ipv6 { get; set; }
        }

        public class SmartCacheItemsSql
        {
            public String Sql { get; set; }

            public long MaxSqlId { get; set; }
        }
    }
}
