using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Brimerel.TriPlusII.Utilities
{
    public static class ServiceUtility
    {
        /// <summary>
        /// A channel factory for the instrument server: a named pipe, or TCP with or without
        /// transport security. A binding handed in is used as it is.
        /// </summary>
        public static ChannelFactory<T> CreateChannelFactory<T>(string address, Binding binding, TimeSpan timeout, bool isUseNetService, bool isSecure)
        {
            if (binding == null)
            {
                if (isUseNetService)
                {
                    binding = new NetNamedPipeBinding();
                }
                else
                {
                    binding = new NetTcpBinding(isSecure ? SecurityMode.Transport : SecurityMode.None);
                }
                binding.OpenTimeout = timeout;
                binding.SendTimeout = timeout;
                binding.ReceiveTimeout = timeout;
                binding.CloseTimeout = timeout;
            }
            return new ChannelFactory<T>(binding, new EndpointAddress(address));
        }
    }
}
