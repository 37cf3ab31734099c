/*
 * Exercises DbProvider against the live database that TestDb points at. Each test drops and makes
 * its own tables with raw SQL, loads the structure, changes it through the provider, and reloads
 * with GetDbStruct to see whether the change reached the database. Setup goes through
 * TestDb.Provider(), while Col and the export tests read DbProvider.Instance, so they rely on both
 * giving the same loaded state. One test drives the built ORMaperBuilder.exe through its standard
 * input, and another compiles the generated web-service classes in memory and runs them.
 */
using System;
using System.CodeDom.Compiler;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Milario.ORMaperBuilder.Tests
{
    public class BuilderTests
    {
        /// <summary>
        /// A GUID in N form keeps each call's folder apart, so exports and Config.xml files from
        /// different tests do not mix.
        /// </summary>
        private static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ormaper-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // As the start's addcolumn and altercolumn set a column.
        private static DataColumn Pending(DataColumn ACol, string AOper, string AType, string ALen, bool ANull)
        {
            ACol.ExtendedProperties["OperType"] = AOper;
            ACol.ExtendedProperties["TypeName"] = AType;
            ACol.ExtendedProperties["DataLength"] = ALen;
            ACol.AllowDBNull = ANull;
            return ACol;
        }

        // Makes the tables, loads them and points the export at a new folder, which it returns.
        private static string ExportSetup(string ANameSpace, params string[] ASql)
        {
            TestDb.Sql(ASql);
            DbProvider db = TestDb.Provider();
            db.GetDbStruct();
            string dir = TempDir();
            db.OutPutPath = dir;
            db.DefaultNameSpace = ANameSpace;
            return dir;
        }

        private static DataColumn Col(string ATable, string AColumn)
        {
            // Reads from the loaded DataSet, so a table that was never loaded, or is gone, throws
            // NullReferenceException here.
            return DbProvider.Instance.GetTable(ATable).Columns[AColumn];
        }

        [Fact]
        public void StartConnectsAndMakesConfigXml()
        {
            string dir = TempDir();
            // Runs the exe beside the test assembly under mono, in a fresh working folder so that
            // the Config.xml it writes can be read back.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ORMaperBuilder.exe") + "\"");
            start.WorkingDirectory = dir;
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            using (Process builder = Process.Start(start))
            {
                // The good connect prints nothing, so the output starts with the echo of style.
                builder.StandardInput.WriteLine("connect " + TestDb.ConnString);
                builder.StandardInput.WriteLine("style Blue");
                // A wrong password fails as soon as the connection string is set; Main prints only
                // the server's message and goes on to quit.
                builder.StandardInput.WriteLine("connect Provider=SQLOLEDB.1;Initial Catalog=ORMaper;Data Source=localhost;User ID=orm;Password=wrong");
                builder.StandardInput.WriteLine("quit");
                // Output is read to its end before WaitForExit, so a full pipe cannot block the
                // child process.
                string output = builder.StandardOutput.ReadToEnd();
                builder.WaitForExit();
                Assert.StartsWith("Blue", output);
                Assert.Contains("Access denied", output);
            }
            Assert.Contains("Style=\"Blue\"", File.ReadAllText(Path.Combine(dir, "Config.xml")));
        }

        [Fact]
        public void TypesAreTheEditorsFieldInfoEntries()
        {
            Milario.ORMaperBuilder.FieldInfo[] types = TestDb.Provider().GetDataType();
            // GetDataType gives 24 entries; an entry's ToString is its DataType, varchar allows a
            // length change, and int maps to Int32.
            Assert.Equal(24, types.Length);
            Assert.Equal("varchar", types.First(t => t.ToString() == "varchar").DataType);
            Assert.True(types.First(t => t.DataType == "varchar").AllowLenChange);
            Assert.Equal(typeof(int), types.First(t => t.DataType == "int").TransType);
        }

        [Fact]
        public void StyleIsSavedInConfigXml()
        {
            DbProvider db = TestDb.Provider();
            db.Style = "Green";
            Assert.Equal("Green", db.Style);
            // Setting Style writes Config.xml in the current folder at once.
            Assert.Contains("Style=\"Green\"", File.ReadAllText(Path.Combine(Environment.CurrentDirectory, "Config.xml")));
        }

        [Fact]
        public void TablesAreAddedRenamedAndDropped()
        {
            TestDb.Sql("drop table if exists TbAdded", "drop table if exists TbRenamed");
            DbProvider db = TestDb.Provider();
            db.GetDbStruct();
            DataTable added = db.AddTable("TbAdded");
            // A new table holds one column, Default Field, and a second AddTable with the same
            // name gives null.
            Assert.Equal("Default Field", added.Columns[0].ColumnName);
            Assert.Null(db.AddTable("TbAdded"));
            db.GetDbStruct();
            // After the reload the default column is NOT NULL, which shows that AddTable wrote the
            // table to the database.
            Assert.False(Col("TbAdded", "Default Field").AllowDBNull);

            // The rename shows in memory at once; the reload below proves that the old name is
            // gone from the database too.
            db.UpdateTabelName("TbAdded", "TbRenamed");
            Assert.NotNull(db.GetTable("TbRenamed"));
            db.GetDbStruct();
            Assert.Null(db.GetTable("TbAdded"));
            Assert.Equal("char", Col("TbRenamed", "Default Field").ExtendedProperties["TypeName"]);

            // Checked twice: the table leaves memory at once and is still absent after reloading.
            db.DeleteTable("TbRenamed");
            Assert.Null(db.GetTable("TbRenamed"));
            db.GetDbStruct();
            Assert.Null(db.GetTable("TbRenamed"));
        }

        [Fact]
        public void DropTableThatReferencesAnotherLeavesMemoryAndDatabase()
        {
            TestDb.Sql("drop table if exists DrChild", "drop table if exists DrParent",
                "create table DrParent (Id int not null PRIMARY KEY)",
                "create table DrChild (Id int not null, ParentId int null)",
                "alter table \"DrChild\" add constraint \"FK_DrChild_DrParent\" FOREIGN KEY ([ParentId]) REFERENCES \"DrParent\"([Id])");
            DbProvider db = TestDb.Provider();
            db.GetDbStruct();
            // DrChild still refers to the parent, so dropping the parent fails.
            Assert.ThrowsAny<Exception>(() => db.DeleteTable("DrParent"));

            db.DeleteTable("DrChild");
            Assert.Null(db.GetTable("DrChild"));
            // Dropping the child also removes its relation from the parent's ChildRelations in
            // memory.
            Assert.Empty(db.GetTable("DrParent").ChildRelations);
            db.GetDbStruct();
            Assert.Null(db.GetTable("DrChild"));
        }

        [Fact]
        public void CommitAddsAltersRenamesAndDropsColumns()
        {
            TestDb.Sql("drop table if exists CmItem");
            DbProvider db = TestDb.Provider();
            db.GetDbStruct();
            DataTable table = db.AddTable("CmItem");
            // Each column is tagged 1>1 in memory, and nothing is written until CommitTableChange.
            table.Columns.Add(Pending(new DataColumn("Qty"), "1>1", "int", "0", false));
            table.Columns.Add(Pending(new DataColumn("Name"), "1>1", "varchar", "20", true));
            DataColumn id = Pending(new DataColumn("Id"), "1>1", "int", "0", false);
            id.AutoIncrement = true;
            table.Columns.Add(id);
            table.Columns.Add(Pending(new DataColumn("Data"), "1>1", "varbinary", "100", true));
            table.Columns.Add(Pending(new DataColumn("Price"), "1>1", "numeric", "0", true));
            db.CommitTableChange(table);
            // The commit itself gives numeric a decimal DataType, before any reload.
            Assert.Equal(typeof(decimal), table.Columns["Price"].DataType);
            db.GetDbStruct();

            Assert.False(Col("CmItem", "Qty").AllowDBNull);
            Assert.True(Col("CmItem", "Name").AllowDBNull);
            Assert.Equal("20", Col("CmItem", "Name").ExtendedProperties["DataLength"]);
            Assert.True(Col("CmItem", "Id").AutoIncrement);
            Assert.Equal("100", Col("CmItem", "Data").ExtendedProperties["DataLength"]);

            // A second round on the reloaded table: Name is renamed to Title and altered, Qty
            // becomes a nullable float, and the default column is tagged for dropping, all in one
            // commit.
            DataColumn name = Col("CmItem", "Name");
            name.ColumnName = "Title";
            Pending(name, "1=1", "nvarchar", "30", false);
            Pending(Col("CmItem", "Qty"), "1=1", "float", "0", true);
            Pending(Col("CmItem", "Default Field"), "1<1", "char", "10", false);
            db.CommitTableChange(db.GetTable("CmItem"));
            db.GetDbStruct();

            table = db.GetTable("CmItem");
            // The dropped column is gone and Title keeps Name's place, so a rename does not move a
            // column.
            Assert.Equal(new[] { "Qty", "Title", "Id", "Data", "Price" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.False(table.Columns["Title"].AllowDBNull);
            Assert.Equal("30", table.Columns["Title"].ExtendedProperties["DataLength"]);
            Assert.Equal("float", table.Columns["Qty"].ExtendedProperties["TypeName"]);
            Assert.Equal(typeof(double), table.Columns["Qty"].DataType);
            Assert.True(table.Columns["Qty"].AllowDBNull);

            // A type the database does not know makes the commit throw.
            Pending(table.Columns["Qty"], "1=1", "nosuchtype", "0", true);
            Assert.ThrowsAny<Exception>(() => db.CommitTableChange(table));
        }

        [Fact]
        public void RestoreTakesBackThePendingChangeAndTheLoadedState()
        {
            TestDb.Sql("drop table if exists RsItem",
                "create table RsItem (Id int not null IDENTITY (1,1), Code char(8) not null)");
            DbProvider db = TestDb.Provider();
            db.GetDbStruct();
            DataColumn id = Col("RsItem", "Id");
            // Restoring an untouched column keeps the loaded identity and NOT NULL.
            db.RestoreTable(id);
            Assert.False(id.AllowDBNull);
            Assert.True(id.AutoIncrement);

            DataColumn code = Col("RsItem", "Code");
            code.ColumnName = "Other";
            Pending(code, "1=1", "varchar", "50", true);
            // Restore puts back the loaded name, type, length and nullability after a pending
            // rename and alter.
            db.RestoreTable(code);
            Assert.Equal("Code", code.ColumnName);
            Assert.Equal("char", code.ExtendedProperties["TypeName"]);
            Assert.Equal("8", code.ExtendedProperties["DataLength"]);
            Assert.False(code.AllowDBNull);
        }

        [Fact]
        public void PrimaryKeyIsSetAndReplaced()
        {
            TestDb.Sql("drop table if exists PkItem",
                "create table PkItem (A int not null, B varchar(10) not null)");
            DbProvider db = TestDb.Provider();
            db.GetDbStruct();
            db.SetPrimaryKey("PkItem", new[] { Col("PkItem", "A") });
            // The second call replaces the first key, and the database keeps its column order B,
            // A.
            db.SetPrimaryKey("PkItem", new[] { Col("PkItem", "B"), Col("PkItem", "A") });
            // An empty column list throws exactly Exception and not a subtype, since Assert.Throws
            // checks the exact type.
            Assert.Throws<Exception>(() => db.SetPrimaryKey("PkItem", new DataColumn[0]));
            db.GetDbStruct();
            Assert.Equal(new[] { "B", "A" }, db.GetTable("PkItem").PrimaryKey.Select(c => c.ColumnName));
        }

        [Fact]
        public void ForeignKeyLinksAndUnlinksTwoTables()
        {
            TestDb.Sql("drop table if exists FkChild", "drop table if exists FkParent",
                "create table FkParent (Id int not null PRIMARY KEY)",
                "create table FkChild (Id int not null, ParentId int not null)");
            DbProvider db = TestDb.Provider();
            db.GetDbStruct();
            db.SetFKey("FkChild", "FkParent", new[] { Col("FkChild", "ParentId") }, new[] { Col("FkParent", "Id") });
            db.GetDbStruct();
            DataRelation rel = db.GetTable("FkChild").ParentRelations[0];
            // The relation is named FK_ followed by the child and parent table names.
            Assert.Equal("FK_FkChild_FkParent", rel.RelationName);
            Assert.Equal("ParentId", rel.ChildColumns[0].ColumnName);

            // RmoveFKey takes the parent first; the relation leaves memory at once and stays gone
            // after the reload.
            db.RmoveFKey("FkParent", "FkChild");
            Assert.Empty(db.GetTable("FkChild").ParentRelations);
            db.GetDbStruct();
            Assert.Empty(db.GetTable("FkChild").ParentRelations);
        }

        [Fact]
        public void ExportWritesEntityClassesWithItsLog()
        {
            string dir = ExportSetup("Ex.Data", "drop table if exists ExChild", "drop table if exists ExParent", "drop table if exists ExNoKey",
                "create table ExNoKey (Id int not null)",
                "create table ExParent (Id int not null PRIMARY KEY)",
                "create table ExChild (Id int not null PRIMARY KEY, ParentId int not null)",
                "alter table \"ExChild\" add constraint \"FK_ExChild_ExParent\" FOREIGN KEY ([ParentId]) REFERENCES \"ExParent\"([Id])");
            DbProvider db = DbProvider.Instance;

            System.Windows.Forms.RichTextBox log = new System.Windows.Forms.RichTextBox();
            db.ExportSourceFile(log);
            // The log holds a success line naming ExChild.cs.
            Assert.Contains("导出文件ExChild.cs成功", log.Text);
            string source = File.ReadAllText(Path.Combine(dir, "ExChild.cs"));
            Assert.Contains("namespace Ex.Data", source);
            Assert.Contains("public class ExChild : MaperBase", source);
            // The foreign key gives the child class a getter for its parent.
            Assert.Contains("public ExParent GetExParent()", source);
            // ExNoKey has no primary key, so its generated lookup selects with where 1=1 and takes
            // the first row.
            Assert.Contains("ExNoKey.GetExNoKeyList(\"select * from ExNoKey where 1=1\")[0];", File.ReadAllText(Path.Combine(dir, "ExNoKey.cs")));

            db.ExportSingleTable("ExChild");
            // Exporting ExChild also writes ExParent, which it refers to; backslashes become
            // slashes so that GetFileName also splits paths written with them. Files is read twice
            // here, and the second read is empty.
            Assert.Equal(new[] { "ExChild.cs", "ExParent.cs" }, db.Files.Select(f => Path.GetFileName(f.FullName.Replace('\\', '/'))));
            Assert.Empty(db.Files);
        }

        /// <summary>
        /// Compiled together with the generated classes. It inserts a parent with a two-part key
        /// whose Code holds an apostrophe and a child that refers to it, reloads the child by its
        /// identity, walks to the parent and back to its children, queries children by example, and
        /// joins five values with slashes.
        /// </summary>
        private const string Driver = @"
using System;
using Milario.ORMaperBuilder.ORMaperWebServiceBase;
namespace Ws.Data
{
    public static class Driver
    {
        public static string Run()
        {
            tbWsParent p = new tbWsParent();
            p.Code = ""A'1""; p.No = 7; p.Name = ""first"";
            WsParent parent = WsParent.GetWsParent(p);
            tbWsChild c = new tbWsChild();
            c.PCode = ""A'1""; c.PNo = 7; c.Qty = 2;
            WsChild child = WsChild.GetWsChild(c);
            WsChild loaded = new WsChild(child.Fields.Id);
            WsParent back = loaded.GetWsParent();
            WsChild[] kids = back.GetWsChildList();
            tbWsChild q = new tbWsChild();
            q.Qty = 2;
            WsChild[] found = WsChild.GetWsChildList(q);
            return parent.Fields.Keys + ""/"" + back.Fields.Name + ""/"" + kids[0].Fields.Id + ""/"" + found[0].Fields.Id + ""/"" + child.Fields.Id;
        }
    }
}";

        [Fact]
        public void WebServiceClassesCompileAgainstTheRuntimeAndWork()
        {
            // A composite primary key and a two-column foreign key put both cases through the
            // generated web-service code.
            string dir = ExportSetup("Ws.Data", "drop table if exists WsChild", "drop table if exists WsParent",
                "create table WsParent (Code varchar(20) not null, No int not null, Name varchar(40) null, PRIMARY KEY (Code, No))",
                "create table WsChild (Id int not null IDENTITY (1,1) PRIMARY KEY, PCode varchar(20) not null, PNo int not null, Qty int not null)",
                "alter table \"WsChild\" add constraint \"FK_WsChild_WsParent\" FOREIGN KEY ([PCode],[PNo]) REFERENCES \"WsParent\"([Code],[No])");
            DbProvider.Instance.ExportWebServiceTables();

            // For each table, ExportWebServiceTables writes a tb-prefixed row class and a class
            // named after the table.
            string[] sources = new[] { "tbWsParent", "WsParent", "tbWsChild", "WsChild" }
                .Select(n => File.ReadAllText(Path.Combine(dir, n + ".cs"))).Concat(new[] { Driver }).ToArray();
            // Only System.dll and the assembly that defines TableRow are referenced, so the
            // generated code must need nothing else.
            CompilerParameters options = new CompilerParameters(new[] { "System.dll", typeof(Milario.ORMaperBuilder.ORMaperWebServiceBase.TableRow).Assembly.Location });
            options.GenerateInMemory = true;
            CompilerResults built = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(options, sources);
            // Warnings are allowed; the error texts are compared with an empty list so that a
            // failure prints them.
            Assert.Empty(built.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).Select(e => e.ToString()));

            // The generated classes use the runtime's own connection string, which is set here.
            Milario.ORMaperBuilder.ORMaperWebServiceBase.Configuration.SetDbConnString(TestDb.ConnString);
            string[] got = ((string)built.CompiledAssembly.GetType("Ws.Data.Driver").GetMethod("Run").Invoke(null, null)).Split('/');
            // The parent's Keys text joins each key's name and SQL literal, with the apostrophe
            // doubled, by separator characters. The child found through the parent and the one
            // found by example must both carry the inserted child's Id, which is the fifth value.
            Assert.Equal(new[] { "Code｜'A''1'＃No｜7", "first", got[4], got[4] }, got.Take(4));
        }
    }
}
