using BrivaLio.Entity;
using BrivaLio.Helper;
using BrivaLio.Helper.SmartCache;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace BrivaLio.Tests
{
    /// <summary>The rules of the SmartCache database, on a database file of each test's own.</summary>
    public sealed class SmartCacheDbTests : IDisposable
    {
        /// <summary>
        /// A file name per test, so no test sees another's rows.
        /// </summary>
        readonly SmartCacheDb db = new SmartCacheDb("test-" + Guid.NewGuid().ToString("N") + ".db");

        public SmartCacheDbTests()
        {
            // False means the file was created. AnExistingFileIsReopenedWithItsRows shows true for
            // a file that already existed.
            Assert.False(db.TryOpenOrCreate());
            Assert.True(db.isOpened);
        }

        public void Dispose()
        {
            db.Close();
            db.DeleteFiles();
        }

        /// <summary>
        /// Sorted by fqdn, as "id:fqdn=ipv4/ipv6" joined by spaces.
        /// </summary>
        string Rows() => string.Join(" ", db.GetAllSmartCacheItems().OrderBy(x => x.Fqdn).Select(x => $"{x.Id}:{x.Fqdn}={x.Ipv4}/{x.Ipv6}"));

        static SmartCacheDb.UpdateItem Answer(string type, string domain, string ips) =>
            new SmartCacheDb.UpdateItem { RecordType = type, Domain = domain, Ips = ips };

        [Fact]
        public void AnswersAreStoredPerRecordTypeAndRefreshedOnlyWhenChanged()
        {
            // 1 for an insert or change, 0 when nothing changed. The domain is stored lower-case,
            // and a and aaaa fill the two columns of the same row, id 1.
            Assert.Equal(1, db.CheckAndUpdateDnsPacketSmartCache(Answer("a", "WWW.Example.org", "192.0.2.1")));
            Assert.Equal(1, db.CheckAndUpdateDnsPacketSmartCache(Answer("aaaa", "www.example.org", "2001:db8::1")));
            Assert.Equal(0, db.CheckAndUpdateDnsPacketSmartCache(Answer("a", "www.example.org", "192.0.2.1")));
            Assert.Equal(1, db.CheckAndUpdateDnsPacketSmartCache(Answer("a", "www.example.org", "192.0.2.2")));

            Assert.Equal("1:www.example.org=192.0.2.2/2001:db8::1", Rows());
        }

        [Fact]
        public void PipeMessagesWithABlockPageOrPrivateAddressDeleteTheDomain()
        {
            // The pipe server's checks read the saved config, so a fresh one is saved first.
            Harness.Save(Harness.FreshConfig(1));
            var pipe = new DnsPacketPipeServer(db);

            // Several addresses of one answer are stored joined by commas.
            pipe.ProcessCmd("a kept.example 93.184.216.34 93.184.216.35");
            pipe.ProcessCmd("a blocked.example 93.184.216.34");
            pipe.ProcessCmd("a blocked.example 203.0.113.44");
            pipe.ProcessCmd("aaaa private.example 2606:2800:220:1::1");
            pipe.ProcessCmd("aaaa private.example fd00::1");

            Assert.Equal("1:kept.example=93.184.216.34,93.184.216.35/", Rows());
        }

        [Fact]
        public void PruneRemovesRowsNotRefreshedForThreeDays()
        {
            db.CheckAndUpdateDnsPacketSmartCache(Answer("a", "fresh.example", "192.0.2.1"));
            db.CheckAndUpdateDnsPacketSmartCache(Answer("a", "old.example", "192.0.2.2"));
            // Three days and one minute ago, just past the cutoff. updateTime holds Unix seconds.
            var old = DateTimeOffset.UtcNow.AddDays(-3).AddMinutes(-1).ToUnixTimeSeconds();
            db.RawSql($"update SmartCache set updateTime={old} where fqdn='old.example'");

            db.DeleteOldRecords();

            Assert.Equal("1:fresh.example=192.0.2.1/", Rows());
            db.Truncate();
            Assert.Equal("", Rows());
        }

        [Fact]
        public void BulkCsvReplacesTheCacheAndIncrementsChangeIt()
        {
            db.CheckAndUpdateDnsPacketSmartCache(Answer("a", "gone.example", "192.0.2.1"));

            // Lines are "id;fqdn", with the fqdn lower-cased. The second a.example (id 12) and the
            // line without a separator are dropped, and the earlier gone.example row is gone.
            db.TruncateAndBulkInsertSmartCache(new SmartCacheBulkResponse
            {
                Csv = "10;a.example\n11;B.example\n12;a.example\nno-separator\n",
                Seperator = ";"
            });
            Assert.Equal("10:a.example=/ 11:b.example=/", Rows());

            // Operation 3 deletes by id and 1 adds. b.example under id 20 replaces id 11, and the
            // second c.example (id 22) is dropped.
            db.CheckAndUpdateSmartCache(new SmartCacheSearchResponse
            {
                Items = new List<SmartCacheSearchItem>
                {
                    new SmartCacheSearchItem { Operation = 3, SmartCacheId = 10 },
                    new SmartCacheSearchItem { Operation = 1, SmartCacheId = 20, fqdn = "b.example" },
                    new SmartCacheSearchItem { Operation = 1, SmartCacheId = 21, fqdn = "c.example" },
                    new SmartCacheSearchItem { Operation = 1, SmartCacheId = 22, fqdn = "c.example" },
                }
            });
            Assert.Equal("20:b.example=/ 21:c.example=/", Rows());
        }

        [Fact]
        public void ExportPagesRebuildTheCache()
        {
            var items = new List<SmartCacheDb.SmartCacheItem>
            {
                new SmartCacheDb.SmartCacheItem { Id = 1, Fqdn = "A.example", Ipv4 = "192.0.2.1" },
                new SmartCacheDb.SmartCacheItem { Id = 2, Fqdn = "b.example", Ipv6 = "2001:db8::1" },
                new SmartCacheDb.SmartCacheItem { Id = 3, Fqdn = "c.example" },
            };

            // Page index and page size. Only page 0 starts by emptying both tables, and a page
            // past the end is "".
            var first = db.GetAllSmartCacheItemsSql(items, 0, 2);
            var second = db.GetAllSmartCacheItemsSql(items, 1, 2);

            Assert.StartsWith("delete From SmartCache;\ndelete From SmartCacheSql;\ninsert into SmartCache", first);
            Assert.DoesNotContain("delete", second);
            Assert.Equal("", db.GetAllSmartCacheItemsSql(items, 2, 2));
            db.RawSql(first);
            db.RawSql(second);
            Assert.Equal("1:a.example=192.0.2.1/ 2:b.example=/2001:db8::1 3:c.example=/", Rows());
        }

        [Fact]
        public void QueuedSqlIsReadInOrderAndDeletedBelowAnId()
        {
            Assert.Equal(0, db.GetMaxSmartCacheSql());
            db.RawSql("insert into SmartCacheSql (sql) values ('one'),('two'),('three')");

            Assert.Equal(3, db.GetMaxSmartCacheSql());
            // Gives the first queued row with an id above the argument, as "id\nsql", or null when
            // there is none.
            Assert.Equal("2\ntwo", db.GetSmartCacheSql(1));
            Assert.Null(db.GetSmartCacheSql(3));
            // Deletes the ids below 3 and keeps 3.
            db.DeleteSmartCacheSql(3);
            Assert.Equal("3\nthree", db.GetSmartCacheSql(0));
        }

        [Fact]
        public void AnExistingFileIsReopenedWithItsRows()
        {
            db.CheckAndUpdateDnsPacketSmartCache(Answer("a", "kept.example", "192.0.2.1"));
            db.Close();

            Assert.True(db.TryOpenOrCreate());
            Assert.Equal("1:kept.example=192.0.2.1/", Rows());
        }

        [Fact]
        public void TruncateNeedsAnOpenDatabase()
        {
            // the service's SmartCache is not started in this process
            Assert.False(SmartCache.TruncateCache());
        }
    }
}
