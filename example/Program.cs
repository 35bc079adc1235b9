//Hace la parte del cliente Delphi (que crea KNmDimpgBD.KNmDimpg por COM): crea el puente y lo llama
//por IKNmDimpg y Midas.IAppServer. Uso: Example.exe servidor puerto usuario clave empresa
using System;
using System.Text;
using ComAppServerBridge;

class Program
{
    /// <summary>
    /// Byte arrays print as UTF-8 text with each newline shown as " | " (bytes of "a1\na2" print as
    /// "a1 | a2"), object arrays print as a braced comma list, and any other value goes through
    /// Convert.ToString, which gives an empty string for null.
    /// </summary>
    static string Texto(object valor)
    {
        return valor is byte[] ? Encoding.UTF8.GetString((byte[])valor).Replace("\n", " | ") : valor is object[] ? "{" + string.Join(", ", (object[])valor) + "}" : Convert.ToString(valor);
    }

    static void Main(string[] args)
    {
        // Both interface variables refer to this one object, so the Dispose at the end releases
        // the object every call below went through.
        var puente = new KNmDimpg();
        IKNmDimpg kactus = puente;
        Midas.IAppServer midas = puente;
        // Five arguments are required, and args[4] is read here, so a shorter command line fails
        // before any connection is attempted; owner starts null and is passed by ref to the later
        // calls, and parametros starts as the company code.
        object salida, owner = null, parametros = args[4];
        string error;
        int cuenta;

        kactus.Set_Appserver(args[0], args[1]);
        var codigo = kactus.ProgramLogin(new object[] { args[2], args[3] }, out salida, out error);
        Console.WriteLine("ProgramLogin: " + codigo + " " + Texto(salida) + " " + error);
        // A return code of 1 ends the run after printing the error text, so no later call is made
        // after a rejected login.
        if (codigo == 1) return;
        kactus.AsignaEmpresa(new object[] { args[4] });
        Console.WriteLine("AsignaEmpresa: " + args[4]);

        // Builds two text rows, "usuario;empresa" and "empresa;nomina"; with arguments ana and
        // ACME the delta is "ana;ACME\nACME;nomina".
        var delta = Encoding.UTF8.GetBytes(args[2] + ";" + args[4] + "\n" + args[4] + ";nomina");
        Console.WriteLine("AS_ApplyUpdates: " + Texto(midas.AS_ApplyUpdates("empleados", delta, 0, out cuenta, ref owner)) + " errores " + cuenta + " filas " + owner);
        // Count -1 asks for all rows; parametros goes by ref and can come back changed, which is
        // why it is set again before AS_Execute.
        Console.WriteLine("AS_GetRecords: " + Texto(midas.AS_GetRecords("empleados", -1, out cuenta, 0, null, ref parametros, ref owner)) + " (" + cuenta + ")");
        Console.WriteLine("AS_DataRequest: " + Texto(midas.AS_DataRequest("empleados", new object[] { args[2] })));
        Console.WriteLine("AS_GetProviderNames: " + Texto(midas.AS_GetProviderNames()));
        Console.WriteLine("AS_GetParams: " + Texto(midas.AS_GetParams("empleados", ref owner)));
        Console.WriteLine("AS_RowRequest: " + Texto(midas.AS_RowRequest("empleados", Encoding.UTF8.GetBytes(args[2]), 0, ref owner)));
        parametros = args[2];
        midas.AS_Execute("empleados", "UPDATE", ref parametros, ref owner);
        // AS_Execute returns nothing, so its result is read from owner, which it fills by ref.
        Console.WriteLine("AS_Execute: " + Texto(owner));

        Console.WriteLine("Generic: " + kactus.Generic(new object[] { args[2] }, out salida) + " " + Texto(salida));
        Console.WriteLine("BuscarFechaServidor: " + kactus.BuscarFechaServidor());
        kactus.ActualizarSalidas(args[4]);
        Console.WriteLine("ActualizarSalidas: " + args[4]);
        kactus.BuscarPathProgramaArreglo(new object[] { "nomina" }, args[2], "U", args[2], out salida);
        Console.WriteLine("BuscarPathProgramaArreglo: " + Texto(salida));
        Console.WriteLine("GenerarRMT: " + kactus.GenerarRMT(new object[] { args[4], args[2] }));
        Console.WriteLine("EjecutarSQL: " + kactus.EjecutarSQL(new object[] { "empleados" }, out salida, out error) + " " + Texto(salida) + " " + error);
        puente.Dispose();
    }
}
