/*
 * Drives KNmDimpg the way the Delphi client does, against an in-process AppServer host that all
 * tests in the class share through static fields. xUnit builds a new instance for each test, so
 * each test gets its own bridge, and Dispose closes that bridge afterwards. Reiniciar aborts the
 * host and starts a new one on the same port, possibly with another user list, to imitate a server
 * restart. Rows live in the stub's static dictionary and survive a restart, so each test that
 * creates rows uses its own provider name.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Text;
using AppServer;
using Xunit;

namespace ComAppServerBridge.Tests
{
    //Cada prueba usa KNmDimpg como el cliente Delphi, contra el stand-in del appserver en un puerto libre
    public class KNmDimpgTests : IDisposable
    {
        /// <summary>
        /// Static initializers run in textual order, so Puerto must stay above host, or Iniciar
        /// would receive a null port.
        /// </summary>
        static readonly string Puerto = PuertoLibre();
        static ServiceHost host = AppServerService.Iniciar(new[] { Puerto, "ana=clave1" });
        readonly KNmDimpg puente = new KNmDimpg();
        /// <summary>
        /// vacio is passed by ref as the Params or Data argument where a test means no parameters.
        /// </summary>
        object salida, owner, vacio = DBNull.Value;
        string error;
        int cuenta;

        static string PuertoLibre()
        {
            // Port 0 lets the system pick a free loopback port; the listener is stopped so that
            // the host can bind the port afterwards.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var puerto = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return puerto.ToString();
        }

        static void Reiniciar(string usuario)
        {
            // Abort drops open sessions without a graceful close, so the bridge's existing channel
            // stops working.
            host.Abort();
            host = AppServerService.Iniciar(new[] { Puerto, usuario });
        }

        //Cierra la sesión de cada prueba, como el cliente Delphi
        public void Dispose() { puente.Dispose(); }

        KNmDimpg Conectar()
        {
            puente.Set_Appserver("localhost", Puerto);
            Assert.Equal(0, puente.ProgramLogin(new object[] { "ana", "clave1" }, out salida, out error));
            return puente;
        }

        static string Texto(object paquete) { return Encoding.UTF8.GetString((byte[])paquete); }

        //Crea un proveedor con filas propias de la prueba
        string Proveedor(string nombre)
        {
            puente.AS_ApplyUpdates(nombre, Encoding.UTF8.GetBytes("a1\na2\nb1"), 0, out cuenta, ref owner);
            return nombre;
        }

        [Fact]
        public void ProgramLogin_DevuelveUsuarioOCodigoYErrorDelServidor()
        {
            puente.Set_Appserver("localhost", Puerto);
            // A wrong password gives 1 and the server's text; the same bridge is then disposed and
            // logged in again, so it is expected to be reusable after Dispose.
            Assert.Equal(1, puente.ProgramLogin(new object[] { "ana", "mala" }, out salida, out error));
            Assert.Equal("Usuario o clave incorrectos: ana", error);
            puente.Dispose();
            Conectar();
            Assert.Equal(new object[] { "ana" }, (object[])salida);
        }

        [Fact]
        public void ProgramLogin_ServidorQueNoRespondeDevuelveUnoYError()
        {
            //Mono conecta al crear el canal, así que el puerto escucha pero corta cada conexión
            var escucha = new TcpListener(IPAddress.Loopback, 0);
            escucha.Start();
            // Only one accept is queued, and the accepted connection is closed at once, so
            // connecting succeeds but the login call fails.
            escucha.BeginAcceptTcpClient(r => escucha.EndAcceptTcpClient(r).Close(), null);
            puente.Set_Appserver("localhost", ((IPEndPoint)escucha.LocalEndpoint).Port.ToString());
            Assert.Equal(1, puente.ProgramLogin(new object[] { "ana", "clave1" }, out salida, out error));
            Assert.NotEmpty(error);
            escucha.Stop();
        }

        [Fact]
        public void Reconexion_TrasReiniciarElServidorRepiteLaLlamadaConSesionNueva()
        {
            Conectar();
            var nombre = Proveedor("reconexion");
            Reiniciar("ana=clave1");
            // The rows survive because the stub keeps them in static data; the call is expected to
            // succeed on a new session without any explicit login by the test.
            Assert.Equal("a1\na2\nb1", Texto(puente.AS_GetRecords(nombre, -1, out cuenta, 0, null, ref vacio, ref owner)));
            puente.Generic(new object[] { "x" }, out salida);
            // The stub sets the session user only in ProgramLogin, so "ana" here shows that the
            // bridge logged in again by itself.
            Assert.Equal("ana", ((object[])salida)[0]);
        }

        [Fact]
        public void Reconexion_LoginRechazadoEsCOMExceptionConElTextoDelServidor()
        {
            Conectar();
            // The restarted server rejects the stored password; the finally block restores the
            // original user because the host is shared with later tests.
            Reiniciar("ana=otra");
            try
            {
                var ex = Assert.Throws<COMException>(() => puente.EjecutarSQL(new object[] { "x" }, out salida, out error));
                Assert.Equal("Usuario o clave incorrectos: ana", ex.Message);
            }
            finally { Reiniciar("ana=clave1"); }
        }

        [Fact]
        public void AS_ApplyUpdates_AgregaFilasYRespuestaNulaEsDBNull()
        {
            Conectar();
            // The stub returns null, and the bridge is expected to hand back DBNull; owner is 2
            // because "aplicar" starts empty and gets the two rows x and y.
            Assert.Equal(DBNull.Value, puente.AS_ApplyUpdates("aplicar", Encoding.UTF8.GetBytes("x\ny"), 0, out cuenta, ref owner));
            Assert.Equal(0, cuenta);
            Assert.Equal(2, owner);
            Assert.Equal("x\ny", Texto(puente.AS_GetRecords("aplicar", -1, out cuenta, 0, null, ref vacio, ref owner)));
        }

        [Fact]
        public void AS_GetRecords_ParamsDBNullTraeTodasYValorSimpleFiltra()
        {
            Conectar();
            var nombre = Proveedor("registros");
            // Count 2 takes the first two of the rows a1, a2 and b1.
            Assert.Equal("a1\na2", Texto(puente.AS_GetRecords(nombre, 2, out cuenta, 0, null, ref vacio, ref owner)));
            Assert.Equal(2, cuenta);
            object valor = "1";
            // "1" keeps only the rows that contain it (a1 and b1), and the by-ref value is
            // expected to come back as an empty string.
            Assert.Equal("a1\nb1", Texto(puente.AS_GetRecords(nombre, -1, out cuenta, 0, null, ref valor, ref owner)));
            Assert.Equal("", valor);
        }

        [Fact]
        public void AS_GetRecords_ProveedorDesconocidoEsCOMExceptionConElMensajeDelServidor()
        {
            // The FaultException text from the stub is expected as the COMException message.
            var ex = Assert.Throws<COMException>(() => Conectar().AS_GetRecords("no existe", -1, out cuenta, 0, null, ref vacio, ref owner));
            Assert.Equal("Proveedor desconocido: no existe", ex.Message);
        }

        [Fact]
        public void AS_DataRequest_EnviaDatosYDBNullComoVacio()
        {
            Conectar();
            Assert.Equal("p: x, y", puente.AS_DataRequest("p", new object[] { "x", "y" }));
            // String.Join of no items gives "p: ", so DBNull is expected to reach the server as
            // empty data.
            Assert.Equal("p: ", puente.AS_DataRequest("p", DBNull.Value));
        }

        [Fact]
        public void AS_GetProviderNames_IncluyeLosProveedores()
        {
            Conectar();
            Assert.Contains(Proveedor("nombres"), ((string)puente.AS_GetProviderNames()).Split(','));
        }

        [Fact]
        public void AS_GetParams_DevuelveLosDelProveedor()
        {
            Conectar();
            Assert.Equal(3, puente.AS_GetParams(Proveedor("parametros"), ref owner));
        }

        [Fact]
        public void AS_RowRequest_DevuelveLasFilasPedidas()
        {
            Conectar();
            Assert.Equal("a1\na2", Texto(puente.AS_RowRequest(Proveedor("fila"), Encoding.UTF8.GetBytes("a"), 0, ref owner)));
        }

        [Fact]
        public void AS_Execute_DevuelveOwnerDataDelServidor()
        {
            Conectar();
            object parametros = "p1";
            puente.AS_Execute("ejecutar", "UPDATE", ref parametros, ref owner);
            // The empty part after "@" is the company, because AsignaEmpresa was not called in
            // this session.
            Assert.Equal("ana@: UPDATE p1", owner);
        }

        [Fact]
        public void Generic_EnviaDatosYDBNullComoVacio()
        {
            Conectar();
            Assert.Equal(1, puente.Generic(new object[] { "x" }, out salida));
            Assert.Equal(new object[] { "ana", null, "x" }, (object[])salida);
            puente.Generic(DBNull.Value, out salida);
            // The stub appends its input after user and company, so DBNull is expected to arrive
            // as a one-element array holding "".
            Assert.Equal(new object[] { "ana", null, "" }, (object[])salida);
        }

        [Fact]
        public void AsignaEmpresa_QuedaEnLaSesion()
        {
            Conectar();
            puente.AsignaEmpresa(new object[] { "ACME" });
            puente.Generic(new object[0], out salida);
            Assert.Equal(new object[] { "ana", "ACME" }, (object[])salida);
        }

        [Fact]
        public void BuscarFechaServidor_DevuelveLaFechaDelServidor()
        {
            Assert.InRange(Conectar().BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidas_LlegaAlServidor()
        {
            Conectar();
            // The stub logs to the console of this same process, so the test captures that output;
            // the original writer is restored in a finally block so later output still goes to the
            // console.
            var consola = Console.Out;
            var salidaServidor = new StringWriter();
            Console.SetOut(salidaServidor);
            try { puente.ActualizarSalidas("NM001"); }
            finally { Console.SetOut(consola); }
            Assert.Contains("ActualizarSalidas(NM001, ana)", salidaServidor.ToString());
        }

        [Fact]
        public void BuscarPathProgramaArreglo_DevuelveLosPaths()
        {
            Conectar();
            puente.BuscarPathProgramaArreglo(new object[] { "nomina", "rrhh" }, "p", "U", "ana", out salida);
            // Each path starts with a backslash because the company is null in this session.
            Assert.Equal(new object[] { "\\nomina.exe p", "\\rrhh.exe p" }, (object[])salida);
        }

        [Fact]
        public void GenerarRMT_DevuelveElResultadoDelServidor()
        {
            // The stub returns the number of items it receives, so two items give 2.
            Assert.Equal(2, Conectar().GenerarRMT(new object[] { "a", "b" }));
        }

        [Fact]
        public void EjecutarSQL_DevuelveFilasOErrorDelServidor()
        {
            Conectar();
            Assert.Equal(0, puente.EjecutarSQL(new object[] { Proveedor("sql") }, out salida, out error));
            Assert.Equal(new object[] { "a1", "a2", "b1" }, (object[])salida);
            // An unknown name gives 1 and the stub's error text instead of throwing.
            Assert.Equal(1, puente.EjecutarSQL(new object[] { "nada" }, out salida, out error));
            Assert.Equal("Tabla desconocida: nada", error);
        }

        [Fact]
        public void Dispose_CierraElCanal()
        {
            Conectar();
            puente.Dispose();
            // After Dispose, a call is expected to throw a COMException that names
            // ObjectDisposedException instead of reconnecting.
            var ex = Assert.Throws<COMException>(() => puente.GenerarRMT(new object[] { "a" }));
            Assert.Contains("ObjectDisposedException", ex.Message);
        }
    }
}
