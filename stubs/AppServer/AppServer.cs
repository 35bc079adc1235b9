//Stand-in del servidor de aplicaciones Kactus: no es el servidor real, solo atiende el contrato
//IAppServerService por net.tcp para que el puente y sus pruebas puedan correr aquí.
//Uso: AppServer.exe puerto usuario=clave [usuario=clave ...]
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Text;
using ComAppServerBridge.ServiceReference;

namespace AppServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class AppServerService : IAppServerService
    {
        //Usuarios aceptados y datos MIDAS compartidos por todas las sesiones (filas por proveedor)
        static Dictionary<string, string> Usuarios = new Dictionary<string, string>();
        static readonly Dictionary<string, List<string>> Datos = new Dictionary<string, List<string>>();
        //Estado de la sesión
        string usuario, empresa;

        public static ServiceHost Iniciar(string[] args)
        {
            Usuarios = args.Skip(1).Select(a => a.Split('=')).ToDictionary(a => a[0], a => a[1]);
            var host = new ServiceHost(typeof(AppServerService));
            //Para que el texto de cada FaultException llegue al cliente también en Mono
            host.Description.Behaviors.Find<ServiceDebugBehavior>().IncludeExceptionDetailInFaults = true;
            host.AddServiceEndpoint(typeof(IAppServerService), new NetTcpBinding(SecurityMode.None),
                "net.tcp://localhost:" + args[0] + "/" + typeof(IAppServerService).Name);
            host.Open();
            return host;
        }

        static void Main(string[] args)
        {
            using (Iniciar(args))
            {
                Console.WriteLine("AppServer escuchando en el puerto " + args[0] + "; Enter para terminar");
                Console.ReadLine();
            }
        }

        static void Log(string operacion, params object[] valores)
        {
            Console.WriteLine(operacion + "(" + string.Join(", ", valores.Select(v => v is object[] ? "{" + string.Join(", ", (object[])v) + "}" : v is byte[] ? Texto(v).Replace("\n", "|") : Convert.ToString(v))) + ")");
        }

        static string Texto(object paquete) { return Encoding.UTF8.GetString((byte[])paquete); }
        static byte[] Paquete(IEnumerable<string> filas) { return Encoding.UTF8.GetBytes(string.Join("\n", filas)); }

        static List<string> Filas(string proveedor)
        {
            lock (Datos)
                if (Datos.ContainsKey(proveedor)) return Datos[proveedor].ToList();
            throw new FaultException("Proveedor desconocido: " + proveedor);
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Log("AS_ApplyUpdates", ProviderName, Delta, MaxErrors);
            lock (Datos)
            {
                if (!Datos.ContainsKey(ProviderName)) Datos[ProviderName] = new List<string>();
                Datos[ProviderName].AddRange(Texto(Delta).Split('\n'));
                OwnerData = Datos[ProviderName].Count;
            }
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Log("AS_GetRecords", ProviderName, Count, Options, CommandText, Params);
            var p = Params;
            var filas = Filas(ProviderName).Where(f => p.All(v => f.Contains(Convert.ToString(v)))).Take(Count < 0 ? int.MaxValue : Count).ToList();
            RecsOut = filas.Count;
            return Paquete(filas);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Log("AS_DataRequest", ProviderName, Data);
            return ProviderName + ": " + string.Join(", ", Data);
        }

        public object AS_GetProviderNames()
        {
            Log("AS_GetProviderNames");
            lock (Datos) return string.Join(",", Datos.Keys);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Log("AS_GetParams", ProviderName);
            return Filas(ProviderName).Count;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Log("AS_RowRequest", ProviderName, Row, RequestType);
            return Paquete(Filas(ProviderName).Where(f => f.StartsWith(Texto(Row))));
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Log("AS_Execute", ProviderName, CommandText, Params);
            OwnerData = usuario + "@" + empresa + ": " + CommandText + " " + Params;
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Log("ProgramLogin", pDataIN);
            string clave;
            var valido = Usuarios.TryGetValue(Convert.ToString(pDataIN[0]), out clave) && clave == Convert.ToString(pDataIN[1]);
            usuario = valido ? (string)pDataIN[0] : null;
            pDataOUT = valido ? new object[] { usuario } : new object[0];
            pStError = valido ? "" : "Usuario o clave incorrectos: " + pDataIN[0];
            return valido ? 0 : 1;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Log("Generic", pDataIN);
            pDataOUT = new object[] { usuario, empresa }.Concat(pDataIN).ToArray();
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            Log("BuscarFechaServidor");
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Log("ActualizarSalidas", pStCodProg, usuario);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Log("BuscarPathProgramaArreglo", pArrPrograma, pStParams, pStTipUsua, pStCodUsua);
            pDataOUT = pArrPrograma.Select(p => (object)(empresa + "\\" + p + ".exe " + pStParams)).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Log("GenerarRMT", pDataIN);
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Log("AsignaEmpresa", pDataIN);
            empresa = Convert.ToString(pDataIN[0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Log("EjecutarSQL", pDataIN);
            lock (Datos)
            {
                var existe = Datos.ContainsKey(Convert.ToString(pDataIN[0]));
                pDataOUT = existe ? Datos[(string)pDataIN[0]].ToArray<object>() : new object[0];
                pStError = existe ? "" : "Tabla desconocida: " + pDataIN[0];
                return existe ? 0 : 1;
            }
        }
    }
}
