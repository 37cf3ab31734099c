/*
 * Runs a line-driven console front end for DbProvider.Instance. Main reads lines from standard
 * input, and Run splits each line into words, looks up the table and column they name, and calls
 * the provider method that the first word selects. Column commands only tag a DataColumn in the
 * loaded DataSet through ExtendedProperties, and nothing reaches the database until commit passes
 * the table to CommitTableChange. Any exception from a command is printed, and the loop goes on
 * with the next line.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;

namespace Milario.ORMaperBuilder
{
    /// <summary>
    /// The builder's start: reads one command a line from standard input, until the input ends or
    /// "quit", and runs each on DbProvider.Instance. A name with blanks is written in double quotes.
    /// </summary>
    public class Program
    {
        [STAThread]
        static void Main()
        {
            string Line;
            while ((Line = Console.ReadLine()) != null && Line.Trim() != "quit")
            {
                try
                {
                    Run(Line);
                }
                catch (Exception ex)
                {
                    // Only the message is shown, so a bad command, too few words
                    // (IndexOutOfRangeException) or a provider error ends that line and not the
                    // session.
                    Console.WriteLine(ex.Message);
                }
            }
        }

        private static void Run(string ALine)
        {
            ArrayList Words = new ArrayList();
            // Group 1 is the text inside a pair of double quotes and group 2 a run of non-blanks;
            // for addcolumn Items "Unit Price" int 4 null the words are addcolumn, Items, Unit
            // Price, int, 4 and null.
            foreach (Match Word in Regex.Matches(ALine, "\"([^\"]*)\"|(\\S+)"))
            {
                Words.Add(Word.Groups[1].Success ? Word.Groups[1].Value : Word.Groups[2].Value);
            }
            if (Words.Count == 0) return;
            string[] W = (string[])Words.ToArray(typeof(string));
            DbProvider Db = DbProvider.Instance;
            // Table and Col are looked up for every command from the second and third words; they
            // stay null when that name is not loaded, and the commands that use them then throw.
            DataTable Table = W.Length > 1 ? Db.GetTable(W[1]) : null;
            DataColumn Col = W.Length > 2 && Table != null ? Table.Columns[W[2]] : null;
            switch (W[0])
            {
                case "connect":
                    // Takes the raw line after the seven letters of connect rather than the split
                    // words, so blanks and quotes in the connection string survive.
                    Db.ConnString = ALine.Trim().Substring(7);
                    break;
                case "load":
                    Db.GetDbStruct();
                    Db.NowDataSet.WriteXmlSchema(Console.Out);
                    Console.WriteLine();
                    break;
                case "types":
                    foreach (FieldInfo FType in Db.GetDataType())
                    {
                        Console.WriteLine(FType);
                    }
                    break;
                case "style":
                    if (W.Length > 1) Db.Style = W[1];
                    Console.WriteLine(Db.Style);
                    break;
                case "addtable":
                    if (Db.AddTable(W[1]) == null) Console.WriteLine("建表" + W[1] + "失败");
                    break;
                case "renametable":
                    Db.UpdateTabelName(W[1], W[2]);
                    break;
                case "droptable":
                    Db.DeleteTable(W[1]);
                    break;
                case "addcolumn":
                    Col = new DataColumn(W[2]);
                    // The tags 1>1, 1=1 and 1<1 mark a column for adding, altering or dropping,
                    // and CommitTableChange acts on them when commit runs.
                    Col.ExtendedProperties["OperType"] = "1>1";
                    SetColumn(Col, W[3], W[4], W[5]);
                    Col.AutoIncrement = W.Length > 6 && W[6] == "identity";
                    Table.Columns.Add(Col);
                    break;
                case "altercolumn":
                    // Renames the loaded column in place; the new name is the fourth word, and the
                    // type, length and null words follow it.
                    Col.ColumnName = W[3];
                    Col.ExtendedProperties["OperType"] = "1=1";
                    SetColumn(Col, W[4], W[5], W[6]);
                    break;
                case "dropcolumn":
                    Col.ExtendedProperties["OperType"] = "1<1";
                    break;
                case "restore":
                    Db.RestoreTable(Col);
                    break;
                case "commit":
                    Db.CommitTableChange(Table);
                    Db.GetDbStruct();
                    break;
                case "pk":
                    // Column names come as one comma list without blanks, e.g. pk Items B,A, and
                    // Columns keeps that order.
                    Db.SetPrimaryKey(W[1], Columns(Table, W[2]));
                    break;
                case "fk":
                    Db.SetFKey(W[1], W[2], Columns(Table, W[3]), Columns(Db.GetTable(W[2]), W[4]));
                    break;
                case "rmfk":
                    // The words are child then parent, while RmoveFKey takes the parent first,
                    // hence the swap.
                    Db.RmoveFKey(W[2], W[1]);
                    break;
                case "output":
                    Db.OutPutPath = W[1];
                    break;
                case "namespace":
                    Db.DefaultNameSpace = W[1];
                    break;
                case "export":
                    if (W.Length > 1)
                    {
                        Db.ExportSingleTable(W[1]);
                        PrintFiles(Db);
                    }
                    else
                    {
                        // ExportSourceFile logs into a RichTextBox, so one is made only to hold
                        // the text that is then printed.
                        System.Windows.Forms.RichTextBox Log = new System.Windows.Forms.RichTextBox();
                        Db.ExportSourceFile(Log);
                        Console.Write(Log.Text);
                    }
                    break;
                case "exportws":
                    if (W.Length > 1) Db.ExportWebServiceTable(W[1]);
                    else Db.ExportWebServiceTables();
                    PrintFiles(Db);
                    break;
                default:
                    throw new Exception("未知命令:" + W[0]);
            }
        }

        /// <summary>
        /// The type and length stay strings in ExtendedProperties for the provider to read; only
        /// the exact word null allows nulls, and any other word makes the column NOT NULL.
        /// </summary>
        private static void SetColumn(DataColumn ACol, string AType, string ALength, string ANull)
        {
            ACol.ExtendedProperties["TypeName"] = AType;
            ACol.ExtendedProperties["DataLength"] = ALength;
            ACol.AllowDBNull = ANull == "null";
        }

        private static DataColumn[] Columns(DataTable ATable, string ANames)
        {
            string[] Names = ANames.Split(',');
            DataColumn[] Cols = new DataColumn[Names.Length];
            for (int i = 0; i < Names.Length; i++)
            {
                Cols[i] = ATable.Columns[Names[i]];
                // An unknown name throws with that name in the message, so no null ever lands in a
                // key or relation.
                if (Cols[i] == null) throw new Exception("未找到列" + Names[i]);
            }
            return Cols;
        }

        private static void PrintFiles(DbProvider ADb)
        {
            // Lists the files the last export wrote; in the tests a second read of Files comes
            // back empty.
            foreach (FileInfo File in ADb.Files)
            {
                Console.WriteLine(File.FullName);
            }
        }
    }
}
