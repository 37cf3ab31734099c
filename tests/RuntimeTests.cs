/*
 * Integration tests that drive the ORM runtime against real tables, rebuilt before every test,
 * through the row classes declared here. Row classes map columns with FieldAttribute, and RtItem
 * wraps one of them in a RowOperator that counts new-row events. Each test writes rows through
 * DbOperator or a helper, then reads them back by SQL, by key or by example, and checks the Keys
 * string the runtime keeps on each row. Other tests cover the connection pool, the cached object
 * pool, transactions and byte-array columns. Tests share static state (Day, RtItem.NewCount, the
 * pool), so the assembly turns off parallel test runs.
 */
using System;
using System.Linq;
using Milario.ORMaperBuilder.ORMaperWebServiceBase;
using Xunit;

namespace Milario.ORMaperBuilder.Tests
{
    [TableAttribute("RtItem", false)]
    public class tbRtItem : TableRow
    {
        /// <summary>
        /// The last two flags are true only for Id, the table's IDENTITY primary key; tbRtCode's
        /// Code sets only the first, matching its plain string primary key.
        /// </summary>
        [Field("Id", "N", -1, true, true)]
        public Int32 Id;
        [Field("Name", "S", -1, false, false)]
        public String Name;
        [Field("Qty", "N", -1, false, false)]
        public Int32 Qty;
        /// <summary>
        /// A DateTime mapped with type "S"; the tests read it back equal to Day, time of day
        /// included.
        /// </summary>
        [Field("Added", "S", -1, false, false)]
        public DateTime Added;
    }

    /// <summary>
    /// tbRtCode is the only table whose TableAttribute passes true, and it is the table the
    /// object-pool test reads cached arrays from.
    /// </summary>
    [TableAttribute("RtCode", true)]
    public class tbRtCode : TableRow
    {
        [Field("Code", "S", -1, true, false)]
        public String Code;
        [Field("Qty", "N", -1, false, false)]
        public Int32 Qty;
        // A field without a FieldAttribute, which every call passes over.
        public String Memo;
    }

    [TableAttribute("RtNote", false)]
    public class tbRtNote : TableRow
    {
        /// <summary>
        /// RtNote has no primary key, so rows of this class carry an empty Keys string.
        /// </summary>
        [Field("Text", "S", -1, false, false)]
        public String Text;
    }

    [TableAttribute("RtImage", false)]
    public class tbRtImage : TableRow
    {
        [Field("Id", "N", -1, true, true)]
        public Int32 Id;
        [Field("Title", "S", -1, false, false)]
        public String Title;
        /// <summary>
        /// Each byte array maps to its own image column, so Photo and Thumb are stored and read
        /// back separately.
        /// </summary>
        [Field("Photo", "S", -1, false, false)]
        public Byte[] Photo;
        [Field("Thumb", "S", -1, false, false)]
        public Byte[] Thumb;
    }

    public class RtItem : RowOperator
    {
        /// <summary>
        /// Static and shared by every RtItem and every test, so tests compare it before and after a
        /// call rather than to a fixed number.
        /// </summary>
        public static int NewCount;

        public RtItem(tbRtItem ARow) : base(ARow)
        {
            // Each new RtItem adds Counted to its own AfterNewFieldEvent, so inserts made through
            // that instance raise the count.
            AfterNewFieldEvent += new NewedField(Counted);
        }

        public tbRtItem Fields
        {
            get { return (tbRtItem)_Fields; }
        }

        /// <summary>
        /// The test shows NewRow writing the new Id into the row passed in, so callers can read it
        /// from their own object.
        /// </summary>
        public static RowOperator New(tbRtItem ARow)
        {
            return NewRow(ARow);
        }

        /// <summary>
        /// Returns null, not an empty array, when no row matches the example.
        /// </summary>
        public static RowOperator[] Find(tbRtItem ARow)
        {
            return GetRows(ARow);
        }

        private static void Counted(TableRow ARow)
        {
            NewCount++;
        }
    }

    public class RuntimeTests
    {
        /// <summary>
        /// Has a nonzero hour and minute, so the round trip checks that the time part of Added
        /// survives.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2024, 5, 3, 14, 5, 0);

        public RuntimeTests()
        {
            // xUnit builds a new instance for each test, so every test starts on empty tables
            // whose IDENTITY counters restart at 1.
            TestDb.Sql("drop table if exists RtItem", "drop table if exists RtCode", "drop table if exists RtImage", "drop table if exists RtNote",
                "create table RtNote (Text varchar(20) not null)",
                "create table RtItem (Id int not null IDENTITY (1,1) PRIMARY KEY, Name varchar(40) not null, Qty int not null, Added datetime not null)",
                "create table RtCode (Code varchar(20) not null PRIMARY KEY, Qty int not null)",
                "create table RtImage (Id int not null IDENTITY (1,1) PRIMARY KEY, Title varchar(20) not null, Photo image null, Thumb image null)");
        }

        private static tbRtItem Item(string AName, int AQty)
        {
            tbRtItem row = new tbRtItem();
            row.Name = AName;
            row.Qty = AQty;
            row.Added = Day;
            // CreateRow hands back the row with Id and Keys filled, which callers cast back to
            // tbRtItem.
            return (tbRtItem)DbOperator.CreateRow(row);
        }

        private static tbRtCode Code(string ACode, int AQty)
        {
            tbRtCode row = new tbRtCode();
            row.Code = ACode;
            row.Qty = AQty;
            return (tbRtCode)DbOperator.CreateRow(row);
        }

        private static tbRtItem ById(int AId)
        {
            tbRtItem key = new tbRtItem();
            key.Id = AId;
            // Only Id is set; per the example rule, "" and 0 values are skipped, so Id alone forms
            // the filter, and a missing Id yields null.
            return (tbRtItem)DbOperator.GetSingleRow(key);
        }

        [Fact]
        public void PoolHandsOutAndTakesBackConnections()
        {
            DbConnectPool.Connection conn = DbConnectPool.Instance.GetConnection();
            int links = DbConnectPool.Instance.GetPoolLinks();
            // The pool size depends on earlier demand, so only its range is checked: at least the
            // one link just taken, at most LinkNum.
            Assert.True(links >= 1 && links <= DbConnectPool.LinkNum);
            // GetLinkStatus has one entry per link, and an entry with the in-use text marks the
            // connection still held.
            Assert.Equal(links, DbConnectPool.Instance.GetLinkStatus().Length);
            Assert.Contains(DbConnectPool.Instance.GetLinkStatus(), s => s.Contains("使用中"));
            Assert.Equal(1, conn.ExecuteNoQuery("insert into RtCode (Code, Qty) values ('p', 1)"));
            conn.Close();

            DbConnectPool.Connection again = DbConnectPool.Instance.GetConnection();
            // A closed connection goes back to the pool and is reused, so taking another does not
            // grow the link count.
            Assert.Equal(links, DbConnectPool.Instance.GetPoolLinks());
            again.Close();

            // A failed call gives its connection back.
            Assert.ThrowsAny<Exception>(() => DbOperator.GetTableRows(typeof(tbRtCode), "select * from Missing"));
            // Updating by Keys that match no row throws a plain Exception; afterwards no link may
            // still be marked in use.
            Assert.Throws<Exception>(() => DbOperator.Update(new tbRtCode { Code = "none", Keys = "Code｜'none'" }));
            Assert.DoesNotContain(DbConnectPool.Instance.GetLinkStatus(), s => s.Contains("使用中"));
        }

        [Fact]
        public void ATransactionHeldPastThirtySecondsStillCommits()
        {
            using (DbOperator op = new DbOperator())
            {
                op.BeginTrans();
                op.Creator.CreateRow(new tbRtCode { Code = "slow", Qty = 1 });
                System.Threading.Thread.Sleep(32000);
                op.Commit();
            }
            Assert.Single(DbOperator.GetAllRows(typeof(tbRtCode), true));
        }

        [Fact]
        public void ReadsRowsByTypeSqlReaderKeyAndExample()
        {
            tbRtItem pen = Item("Pen", 3);
            Item("Ink", 0);

            tbRtItem[] rows = DbOperator.GetTableRows(typeof(tbRtItem), "select * from RtItem order by Id").Cast<tbRtItem>().ToArray();
            Assert.Equal(new[] { "Pen", "Ink" }, rows.Select(r => r.Name));
            Assert.Equal(Day, rows[0].Added);
            // A numeric key appears unquoted after the full-width bar, e.g. "Id｜1" for the first
            // row.
            Assert.Equal("Id｜" + pen.Id, rows[0].Keys);
            // A query with no rows yields null rather than an empty array.
            Assert.Null(DbOperator.GetTableRows(typeof(tbRtItem), "select * from RtItem where 1=2"));
            var reader = DbOperator.GetTableRows("select Name from RtItem order by Id");
            Assert.True(reader.Read());
            Assert.Equal("Pen", reader["Name"]);

            // The reader's connection is not handed out while the reader is open.
            Assert.Equal("Pen", ById(pen.Id).Name);
            // Closing the reader returns its connection to the pool.
            reader.Close();
            Assert.Null(ById(pen.Id + 100));

            // Query by example skips "" and 0, and an unset date.
            tbRtItem example = new tbRtItem();
            example.Name = "Ink";
            Assert.Single(DbOperator.GetRows(example));
            example.Name = "";
            // Name "" is skipped like the other unset fields, so the example matches both rows.
            Assert.Equal(2, DbOperator.GetRows(example).Length);

            Assert.Equal(2, DbOperator.GetAllRows(typeof(tbRtItem), false).Length);
            // "[Name] asc, Id desc" puts Ink before Pen.
            Assert.Equal("Ink", ((tbRtItem)DbOperator.GetAllRows(typeof(tbRtItem), false, "[Name] asc, Id desc")[0]).Name);
            // Order text with a statement separator, or one naming an unknown column, is refused
            // with ArgumentException before any SQL runs.
            Assert.Throws<ArgumentException>(() => DbOperator.GetAllRows(typeof(tbRtItem), false, "Qty; drop table RtItem"));
            Assert.Throws<ArgumentException>(() => DbOperator.GetAllRows(typeof(tbRtItem), false, "Missing"));
        }

        [Fact]
        public void ObjectPoolIsCachedRefreshedAndDroppedOnWrite()
        {
            Code("a", 1);
            TableRow[] first = DbOperator.GetAllRows(typeof(tbRtCode), false);
            TestDb.Sql("insert into RtCode (Code, Qty) values ('b', 2)");
            // With refresh false the cached array itself comes back, so row 'b', inserted behind
            // the runtime's back, is not seen.
            Assert.Same(first, DbOperator.GetAllRows(typeof(tbRtCode), false));
            Assert.Single(DbOperator.GetRows(new tbRtCode { Code = "a" }));
            // GetRows and GetSingleRow also read the cache, hence 'a' is found and 'b' is not.
            Assert.Null(DbOperator.GetSingleRow(new tbRtCode { Code = "b" }));

            // Refresh true reloads from the table: both 'a' and 'b'.
            TableRow[] refreshed = DbOperator.GetAllRows(typeof(tbRtCode), true);
            Assert.Equal(2, refreshed.Length);
            Assert.Equal("b", ((tbRtCode)DbOperator.GetSingleRow(new tbRtCode { Code = "b" })).Code);

            Code("c", 3);
            // A write through DbOperator affects the cache, so 'c' shows up without asking for a
            // refresh.
            Assert.Equal(3, DbOperator.GetAllRows(typeof(tbRtCode), false).Length);
            DbOperator.UpdateImage(new tbRtCode { Code = "c", Qty = 4, Keys = "Code｜'c'" });
            Assert.Equal(4, ((tbRtCode)DbOperator.GetSingleRow(new tbRtCode { Code = "c" })).Qty);

            // A hundred concurrent refreshes of the same table must finish without throwing.
            System.Threading.Tasks.Parallel.For(0, 100, i => DbOperator.GetAllRows(typeof(tbRtCode), true));
        }

        [Fact]
        public void CreateRowSetsTheIntIdentityAndKeys()
        {
            tbRtItem first = Item("O'Neil", 1);
            tbRtItem second = (tbRtItem)DbOperator.CreateRow(new tbRtItem { Name = "Pen", Qty = 2 });
            Assert.True(first.Id > 0);
            // On a fresh table the IDENTITY values are consecutive, so the second row's Id is one
            // more than the first's.
            Assert.Equal(first.Id + 1, second.Id);
            Assert.Equal("Id｜" + second.Id, second.Keys);
            Assert.Equal("O'Neil", ById(first.Id).Name);
            // Added was never set on the second row, and it reads back as 1 January 1900.
            Assert.Equal(new DateTime(1900, 1, 1), ById(second.Id).Added);

            // A string key is quoted and inner apostrophes doubled: x'y becomes 'x''y'.
            Assert.Equal("Code｜'x''y'", Code("x'y", 1).Keys);
            // Inserting the same primary key twice fails.
            Assert.ThrowsAny<Exception>(() => Code("x'y", 1));

            // A table without a primary key: no Keys.
            Assert.Equal("", DbOperator.CreateRow(new tbRtNote { Text = "a" }).Keys);
            Assert.Equal("", DbOperator.CreateImageRow(new tbRtNote { Text = "b" }).Keys);
            TableRow[] notes = DbOperator.GetTableRows(typeof(tbRtNote), "select * from RtNote order by Text");
            Assert.Equal(new[] { "a", "b" }, notes.Cast<tbRtNote>().Select(r => r.Text));
            Assert.Equal("", notes[0].Keys);
        }

        [Fact]
        public void CreateImageRowPutsEachByteArrayInItsOwnColumn()
        {
            tbRtImage row = new tbRtImage();
            row.Title = "pic";
            row.Photo = new byte[] { 1, 2, 3 };
            row.Thumb = new byte[] { 9, 8 };
            // CreateImageRow fills Id from the IDENTITY column as CreateRow does.
            row = (tbRtImage)DbOperator.CreateImageRow(row);
            Assert.True(row.Id > 0);

            tbRtImage loaded = (tbRtImage)DbOperator.GetTableRows(typeof(tbRtImage), "select * from RtImage")[0];
            Assert.Equal(new byte[] { 1, 2, 3 }, loaded.Photo);
            Assert.Equal(new byte[] { 9, 8 }, loaded.Thumb);

            loaded.Thumb = new byte[] { 7 };
            // The loaded row already holds its Keys, so UpdateImage can find it without them being
            // set by hand.
            DbOperator.UpdateImage(loaded);
            Assert.Equal(new byte[] { 7 }, ((tbRtImage)DbOperator.GetTableRows(typeof(tbRtImage), "select * from RtImage")[0]).Thumb);
        }

        [Fact]
        public void UpdateFindsTheRowByItsKeysEvenWhenTheKeyChanges()
        {
            Code("O'Brien", 1);
            Code("plain", 1);
            tbRtCode loaded = (tbRtCode)DbOperator.GetTableRows(typeof(tbRtCode), "select * from RtCode where Code = 'O''Brien'")[0];
            Assert.Equal("Code｜'O''Brien'", loaded.Keys);
            loaded.Code = "New";
            loaded.Qty = 5;
            // The WHERE clause comes from the Keys taken at load, not from the changed Code, so
            // the old row is found; Keys is then rebuilt from the new value.
            DbOperator.Update(loaded);
            Assert.Equal("Code｜'New'", loaded.Keys);
            Assert.Null(DbOperator.GetSingleRow(new tbRtCode { Code = "O'Brien" }));
            Assert.Equal(5, ((tbRtCode)DbOperator.GetSingleRow(new tbRtCode { Code = "New" })).Qty);

            TableRow[] all = DbOperator.GetAllRows(typeof(tbRtCode), true);
            foreach (tbRtCode row in all) row.Qty = 9;
            DbOperator.Update(all);
            DbOperator.Update("update RtCode set Qty = Qty + 1 where Code = 'plain'");
            // Ordered by Code: New was set to 9 by the array update, plain got 9 then +1 from the
            // raw SQL.
            Assert.Equal(new[] { 9, 10 }, DbOperator.GetAllRows(typeof(tbRtCode), true, "Code").Cast<tbRtCode>().Select(r => r.Qty));

            // Keys carrying extra SQL after the value are refused with the message checked below.
            loaded.Keys = "Code｜'New' or 1=1";
            Exception refused = Assert.ThrowsAny<Exception>(() => DbOperator.Update(loaded));
            Assert.Equal("主键格式错误", refused.Message);
            // Keys naming a column that is not the table's key also throw.
            loaded.Keys = "Qty｜1";
            Assert.Throws<Exception>(() => DbOperator.Update(loaded));
        }

        [Fact]
        public void DeletesByRowSqlAndExample()
        {
            tbRtItem pen = Item("Pen", 1);
            Item("Ink", 1);
            Item("Ink", 2);
            Item("Cap", 4);

            // Delete locates the row through the Keys that Item filled in.
            DbOperator.Delete(pen);
            Assert.Null(ById(pen.Id));

            tbRtItem example = new tbRtItem();
            example.Name = "Ink";
            // Deletes every row matching the example, here both Ink rows.
            DbOperator.DeleteRows(example);
            DbOperator.Delete("delete RtItem where Qty = 4");
            // With all four rows gone, the read yields null.
            Assert.Null(DbOperator.GetAllRows(typeof(tbRtItem), false));
        }

        [Fact]
        public void OperatorWorkCommitsOrRollsBackAsOne()
        {
            using (DbOperator op = new DbOperator())
            {
                op.BeginTrans();
                op.Creator.CreateRow(new tbRtCode { Code = "t1", Qty = 1 });
                op.Updator.Update("update RtCode set Qty = 2");
                // RollBack undoes both the insert and the update, so a refreshed read finds no
                // rows.
                op.RollBack();
            }
            Assert.Null(DbOperator.GetAllRows(typeof(tbRtCode), true));

            tbRtItem kept = Item("Kept", 1);
            tbRtItem gone = Item("Gone", 1);
            using (DbOperator op = new DbOperator())
            {
                op.BeginTrans();
                op.Creator.CreateRow(new tbRtCode { Code = "t2", Qty = 1 });
                kept.Qty = 7;
                // Passing op makes the RowOperator's update and delete join the open transaction.
                new RtItem(kept).Update(op);
                new RtItem(gone).Delete(op);
                // Inside the transaction the selector already sees Gone deleted, leaving only
                // Kept.
                Assert.Single(op.Selector.GetTableRows(typeof(tbRtItem), "select * from RtItem"));
                op.Commit();
            }
            Assert.Equal("t2", ((tbRtCode)DbOperator.GetAllRows(typeof(tbRtCode), true)[0]).Code);
            Assert.Equal(7, ById(kept.Id).Qty);
            Assert.Null(ById(gone.Id));
        }

        [Fact]
        public void RowOperatorInsertsUpdatesDeletesAndRaisesItsEvents()
        {
            tbRtItem row = new tbRtItem();
            row.Name = "Pen";
            row.Added = Day;
            RtItem item = new RtItem(row);
            int before = RtItem.NewCount;
            // Id is still 0, so Update inserts the row, fills Id and raises the new-row event.
            item.Update();
            Assert.True(item.Fields.Id > 0);
            Assert.True(RtItem.NewCount > before);

            item.Fields.Qty = 4;
            // Now that Id is set, the same call updates the existing row instead.
            item.Update();
            Assert.Equal(4, ById(item.Fields.Id).Qty);

            tbRtItem other = new tbRtItem();
            other.Name = "Ink";
            other.Added = Day;
            RtItem.New(other);
            Assert.True(other.Id > 0);
            Assert.Single(RtItem.Find(new tbRtItem { Name = "Ink" }));
            // Find returns null when nothing matches, as GetRows does.
            Assert.Null(RtItem.Find(new tbRtItem { Name = "None" }));

            item.Delete();
            Assert.Null(ById(item.Fields.Id));
        }
    }
}
