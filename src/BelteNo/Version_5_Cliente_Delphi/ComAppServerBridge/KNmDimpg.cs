using System;
using System.ServiceModel;
using System.Runtime.InteropServices;
using KactusDiscovery;
namespace ComAppServerBridge
{
    [Guid("A9816C74-3D78-4EFA-87B9-7FCA1D321A4F")]
    [ProgId("KNmDimpgBD.KNmDimpg")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class KNmDimpg : IKNmDimpg, Midas.IAppServer, IDisposable
    {
        //Inicializamos variables
        private ServiceReference.IAppServerService com;
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        //Cargamos variables para reconectar appserver
        private object g_data_in;
        private object g_data_out;
        private string g_Txterror;
        private string g_server;
        private string g_port;

        //Método privado para llamar la inicialización del appserver
        private void InicializaServer()
        {
            //Llamamos al método Set_Appserver que conecta nuevamente al appserver
            Set_Appserver(g_server, g_port);
            //Mandamos nuevamente el login al appserver
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                //Si ocurre un error se envía el mensaje
                throw new COMException(g_Txterror);
            }
        }
        //Método inicializa la conexión con el appserver pasandole el server y el puerto
        public void Set_Appserver(string server, string port)
        {
            //Guardamos el servidor y puerto en una variable para utilizarla en caso de reconectar
            g_server = server;
            g_port = port;

            com = new ServiceWrapper<ServiceReference.IAppServerService>(server, port).Channel;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object l_olvReturn;
            try
            {
                l_olvReturn = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                if (l_olvReturn == null) { return DBNull.Value; }
                return l_olvReturn;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                InicializaServer();
                l_olvReturn = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                if (l_olvReturn == null) { return DBNull.Value; }
                return l_olvReturn;
            }
            catch (TimeoutException ex)
            {
                InicializaServer();
                l_olvReturn = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                if (l_olvReturn == null) { return DBNull.Value; }
                return l_olvReturn;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        //Obantiene los registros desde el appserver
        public Object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null)
                CommandText = "";

            if (Params is DBNull)
                Params = "";

            object respuesta;
            object[] l_p_Params;
            if (Params is object[] && !(Params is DBNull))
                l_p_Params = (object[])Params;
            else
            {
                l_p_Params = new object[1];
                l_p_Params[0] = Params;
            }

            try
            {
                respuesta = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref l_p_Params, ref OwnerData);
                Params = "";
                return respuesta;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                InicializaServer();
                respuesta = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref l_p_Params, ref OwnerData);
                Params = "";
                return respuesta;
            }
            catch (TimeoutException ex)
            {
                InicializaServer();
                respuesta = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref l_p_Params, ref OwnerData);
                Params = "";
                return respuesta;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public Object AS_DataRequest(string ProviderName, object Data)
        {
            object[] l_p_Params;
            if (!(Data is DBNull))
                l_p_Params = (object[])Data;
            else
            {
                l_p_Params = new object[1];
                l_p_Params[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, l_p_Params);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                //Reconectamos el proveedor
                InicializaServer();

                return com.AS_DataRequest(ProviderName, l_p_Params);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public Object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                //Reconectamos el proveedor
                InicializaServer();

                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public Object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                //Reconectamos el proveedor
                InicializaServer();

                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public Object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                //Reconectamos el proveedor
                InicializaServer();

                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                //Se guardan los valores del login para reconectar
                g_data_in = p_data_in;
                //Se envían los datos al appserver para realizar el login
                object[] arrData = (object[])p_data_in;
                //Consultar appserver
                object[] arr;
                var respuesta = com.ProgramLogin(arrData, out arr, out p_txtError);
                p_data_out = arr;
                return respuesta;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 1;
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 1;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
        }

        //Éste método es genérico recibe y retorna datos al appserver
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] arrData;
            if (pDataIN is DBNull)
            {
                arrData = new object[1];
                arrData[0] = "";
            }
            else
                arrData = (object[])pDataIN;

            try
            {
                object[] arr;
                var resultado = com.Generic(arrData, out arr);
                pDataOUT = arr;
                return resultado;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] pArrProg = (object[])pArrPrograma;
                object[] pDat;
                com.BuscarPathProgramaArreglo(pArrProg, pStParams, pStTipUsua, pStCodUsua, out pDat);
                pDataOUT = pDat;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] pDato = (object[])pDataIN;
                return com.GenerarRMT(pDato);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] pStCodEmpr = (object[])pDataIN;
                com.AsignaEmpresa(pStCodEmpr);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] arrData = (object[])pDataIN;
                object[] arr;
                var resultado = com.EjecutarSQL(arrData, out arr, out pStError);
                pDataOUT = arr;
                return resultado;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                InicializaServer();
                object[] arrData = (object[])pDataIN;
                object[] arr;
                var resultado = com.EjecutarSQL(arrData, out arr, out pStError);
                pDataOUT = arr;
                return resultado;
            }
            catch (TimeoutException ex)
            {
                InicializaServer();
                object[] arrData = (object[])pDataIN;
                object[] arr;
                var resultado = com.EjecutarSQL(arrData, out arr, out pStError);
                pDataOUT = arr;
                return resultado;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        public void Dispose()
        {
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                    ((IClientChannel)com).Abort();
                else
                    ((IClientChannel)com).Close();
            }

        }

    }

    [ComVisible(true)]
    [System.Runtime.InteropServices.GuidAttribute("E74BA465-94B2-4E7E-9A2C-82D913115116")]
    public interface IKNmDimpg
    {
        void Set_Appserver(string server, string port);

        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);

        int Generic(object pDataIN, out object pDataOUT);

        /* Busca fecha del servidor                                     */
        DateTime BuscarFechaServidor();

        void ActualizarSalidas(string pStCodProg);

        //Busca el path del programa y lo envía por un arreglo
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}

namespace ComAppServerBridge.ServiceReference
{
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://kactus", ConfigurationName="ServiceReference.IKNmDimpgWCF", SessionMode=System.ServiceModel.SessionMode.Required)]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface IAppServerService
    {
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmDimpgWCF/AS_ApplyUpdates", ReplyAction="http://kactus/IKNmDimpgWCF/AS_ApplyUpdatesResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);

        //Obantiene los registros desde el appserver
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmDimpgWCF/AS_GetRecords", ReplyAction="http://kactus/IKNmDimpgWCF/AS_GetRecordsResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);
        
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmDimpgWCF/AS_DataRequest", ReplyAction="http://kactus/IKNmDimpgWCF/AS_DataRequestResponse")]
        object AS_DataRequest(string ProviderName, object[] Data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmDimpgWCF/AS_GetProviderNames", ReplyAction="http://kactus/IKNmDimpgWCF/AS_GetProviderNamesResponse")]
        object AS_GetProviderNames();
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmDimpgWCF/AS_GetParams", ReplyAction="http://kactus/IKNmDimpgWCF/AS_GetParamsResponse")]
        object AS_GetParams(string ProviderName, ref object OwnerData);
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmDimpgWCF/AS_RowRequest", ReplyAction="http://kactus/IKNmDimpgWCF/AS_RowRequestResponse")]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmDimpgWCF/AS_Execute", ReplyAction="http://kactus/IKNmDimpgWCF/AS_ExecuteResponse")]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);
         
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmDimpgWCF/ProgramLogin", ReplyAction="http://kactus/IKNmDimpgWCF/ProgramLoginResponse")]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);

        //Éste método es genérico recibe y retorna datos al appserver
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmDimpgWCF/Generic", ReplyAction="http://kactus/IKNmDimpgWCF/GenericResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int Generic(object[] pDataIN, out object[] pDataOUT);

        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmDimpgWCF/BuscarFechaServidor", ReplyAction="http://kactus/IKNmDimpgWCF/BuscarFechaServidorResponse")]
        System.DateTime BuscarFechaServidor();
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmDimpgWCF/ActualizarSalidas", ReplyAction="http://kactus/IKNmDimpgWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmDimpgWCF/BuscarPathProgramaArreglo", ReplyAction="http://kactus/IKNmDimpgWCF/BuscarPathProgramaArregloResponse")]
        void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmDimpgWCF/GenerarRMT", ReplyAction="http://kactus/IKNmDimpgWCF/GenerarRMTResponse")]
        int GenerarRMT(object[] pDataIN);
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmDimpgWCF/AsignaEmpresa", ReplyAction="http://kactus/IKNmDimpgWCF/AsignaEmpresaResponse")]
        void AsignaEmpresa(object[] pDataIN);
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmDimpgWCF/EjecutarSQL", ReplyAction="http://kactus/IKNmDimpgWCF/EjecutarSQLResponse")]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
    }
}
