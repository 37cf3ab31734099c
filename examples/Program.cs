/*
 * Maps a class onto the ExampleItem table through Table and Field attributes, then takes rows
 * through DbOperator. It creates the table by raw SQL, inserts two rows, reads one by key and
 * others by example, updates one, deletes one and counts the rest. Finally it drops the table
 * again.
 */
using System;
using Milario.ORMaperBuilder.ORMaperWebServiceBase;

namespace Milario.ORMaper.Example
{
	/// <summary>
	/// A row class written the way the builder's exportws writes it.
	/// </summary>
	[TableAttribute("ExampleItem",false)]
	public class tbExampleItem : TableRow
	{
		[Milario.ORMaperBuilder.ORMaperWebServiceBase.Field("Id","N",-1,true,true)]
		public Int32 Id;
		[Milario.ORMaperBuilder.ORMaperWebServiceBase.Field("Name","S",-1,false,false)]
		public String Name;
		[Milario.ORMaperBuilder.ORMaperWebServiceBase.Field("Qty","N",-1,false,false)]
		public Int32 Qty;
	}

	/// <summary>
	/// Takes the OLE DB connection string as its argument, makes its table, works on two rows and
	/// drops the table again.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			// The connection string is the first argument; without one, the indexer throws before
			// anything is created.
			Configuration.SetDbConnString(args[0]);
			DbOperator.Update("create table ExampleItem (Id int not null IDENTITY (1,1) PRIMARY KEY, Name varchar(50) not null, Qty int not null)");
			try
			{
				tbExampleItem pen = new tbExampleItem();
				pen.Name = "Pen";
				pen.Qty = 3;
				Print("created", (tbExampleItem)DbOperator.CreateRow(pen));
				tbExampleItem ink = new tbExampleItem();
				// Gives a value with an apostrophe to both the insert and the example query below.
				ink.Name = "O'Neil ink";
				ink.Qty = 1;
				Print("created", (tbExampleItem)DbOperator.CreateRow(ink));

				tbExampleItem key = new tbExampleItem();
				key.Id = pen.Id;
				Print("by key", (tbExampleItem)DbOperator.GetSingleRow(key));
				tbExampleItem example = new tbExampleItem();
				example.Name = "O'Neil ink";
				foreach(tbExampleItem row in DbOperator.GetRows(example))
					Print("by example", row);

				pen.Qty = 5;
				DbOperator.Update(pen);
				Print("updated", (tbExampleItem)DbOperator.GetSingleRow(key));
				DbOperator.Delete(ink);
				Console.WriteLine("deleted {0}; rows left: {1}", ink.Keys, DbOperator.GetAllRows(typeof(tbExampleItem), true).Length);
			}
			finally
			{
				// Runs even when a step fails, so the table is gone afterwards; if the create
				// itself fails, the try is never entered.
				DbOperator.Update("drop table ExampleItem");
			}
		}

		static void Print(string AStep, tbExampleItem ARow)
		{
			Console.WriteLine("{0}: Id={1} Name={2} Qty={3} Keys={4}", AStep, ARow.Id, ARow.Name, ARow.Qty, ARow.Keys);
		}
	}
}
