/*
 * Builds a parent table and a child table in SQL Server syntax and loads the structure with
 * GetDbStruct. It then checks how the DataSet reports each column's type, length, identity and
 * nullability, the primary key and the foreign key.
 */
using System.Data;
using Xunit;

namespace Milario.ORMaperBuilder.Tests
{
    public class BuilderSchemaTests
    {
        [Fact]
        public void LoadReadsColumnsKeysAndRelations()
        {
            // The child is dropped first because its foreign key refers to the parent.
            TestDb.Sql("drop table if exists LdChild", "drop table if exists LdParent",
                "create table LdParent (Id int not null IDENTITY (1,1), Code varchar(20) not null, Title nvarchar(30) null, Flag bit null)",
                "alter table \"LdParent\" add constraint \"PK_LdParent\" PRIMARY KEY CLUSTERED ([Id]) on [PRIMARY]",
                "create table LdChild (Id int not null, ParentId int null)",
                "alter table \"LdChild\" with nocheck add constraint \"FK_LdChild_LdParent\" FOREIGN KEY ([ParentId]) REFERENCES \"LdParent\"([Id])");

            DataSet ds = TestDb.Provider().GetDbStruct();

            DataTable parent = ds.Tables["LdParent"];
            Assert.Equal("int", parent.Columns["Id"].ExtendedProperties["TypeName"]);
            Assert.True(parent.Columns["Id"].AutoIncrement);
            Assert.Equal("varchar", parent.Columns["Code"].ExtendedProperties["TypeName"]);
            // DataLength comes back as a string, not a number.
            Assert.Equal("20", parent.Columns["Code"].ExtendedProperties["DataLength"]);
            Assert.False(parent.Columns["Code"].AllowDBNull);
            Assert.Equal("nvarchar", parent.Columns["Title"].ExtendedProperties["TypeName"]);
            Assert.Equal("bit", parent.Columns["Flag"].ExtendedProperties["TypeName"]);
            // The bit column is typed bool in the DataSet, while TypeName keeps the database's
            // type name.
            Assert.Equal(typeof(bool), parent.Columns["Flag"].DataType);
            Assert.True(parent.Columns["Flag"].AllowDBNull);
            Assert.Equal(new[] { parent.Columns["Id"] }, parent.PrimaryKey);
            // The foreign key becomes a DataRelation named after the constraint.
            DataRelation rel = ds.Tables["LdChild"].ParentRelations[0];
            Assert.Equal("FK_LdChild_LdParent", rel.RelationName);
            Assert.Same(parent, rel.ParentTable);
            Assert.Equal("ParentId", rel.ChildColumns[0].ColumnName);
        }
    }
}
