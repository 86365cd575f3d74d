// Does the host's part: makes a connection, fills it as the connection dialog would, saves it, and
// shows what the driver describes and reads. Usage: Host FILE USER [PASSWORD]
using System;
using System.Linq;
using IQDriver;
using LINQPad.Extensibility.DataContext;

class Program
{
    static int Main(string[] args)
    {
        // With fewer than two arguments it prints the usage line and exits with code 2; a
        // completed run returns 0.
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: Host FILE USER [PASSWORD]");
            return 2;
        }

        var cxInfo = new ConnectionInfo();
        // A missing third argument leaves the password empty. As the tests check, these setters
        // store each value straight onto cxInfo.
        var props = new IQProperties(cxInfo) { IsOracle = true, UseDirectMode = true, Server = args[0], Username = args[1], Password = args.Length > 2 ? args[2] : "" };
        // Update has to run before the driver reads cxInfo, because it prunes fields the provider
        // does not use and saves the connection string on the connection.
        props.Update();

        var driver = new IQDynamicDriver();
        // The description is the connection string with the password masked.
        Console.WriteLine(driver.GetConnectionDescription(cxInfo));

        var db = driver.GetSchema(cxInfo);
        foreach (var t in db.Tables)
        {
            Console.WriteLine(t.Kind + " " + t.Name);
            foreach (var c in t.Columns)
                Console.WriteLine("    " + c.ColumnName + " " + TypeName(c.ClrType) + (c.IsKey ? " (key)" : ""));
        }
        // Each relation hangs on its parent table. Child and parent columns are paired by index,
        // so a two-column key prints as, for example, P_DEPT = DEPTNO, P_NO = PROJNO.
        foreach (var rel in db.Tables.SelectMany(t => t.ChildRelations))
            Console.WriteLine("Relationship " + rel.Name + ": " + rel.ChildTable.Name + " -> " + rel.ParentTable.Name + " (" +
                string.Join(", ", rel.ChildCols.Select((c, i) => c.ColumnName + " = " + rel.ParentCols[i].ColumnName)) + ")");
        return 0;
    }

    static string TypeName(Type type)
    {
        // A nullable type prints as its underlying name plus "?", so Nullable<Int32> gives Int32?,
        // while String prints unchanged.
        var underlying = Nullable.GetUnderlyingType(type);
        return underlying == null ? type.Name : underlying.Name + "?";
    }
}
