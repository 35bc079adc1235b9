using System.ServiceModel;
namespace KactusDiscovery
{
    //Crea el canal WCF (net.tcp) del contrato T hacia el appserver en el servidor y puerto dados
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string server, string port)
        {
            //La dirección es net.tcp://servidor:puerto/ más el nombre del contrato
            var address = new EndpointAddress("net.tcp://" + server + ":" + port + "/" + typeof(T).Name);
            Channel = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), address).CreateChannel();
        }
    }
}
