/*
 * Hosts one shared Service1 object at a fixed local WCF address.
 */
using System;
using System.ServiceModel;
using WCFServiceLibrary1;

namespace ConsoleApplication1
{
    class Program
    {
        static void Main(string[] args)
        {
            ServiceHost host = new ServiceHost(new Service1(), new Uri("http://localhost:1800/Service1"));
            host.Open();
            // Blocks until console input so the host keeps listening.
            Console.Read();
        }
    }
}
