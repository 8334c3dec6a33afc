/*
 * Checks ConsoleApplication1, which serves Service1 on port 1800, by calling each operation over
 * basic HTTP. ConsoleApplication starts that program once for the class and returns as soon as the
 * port accepts a TCP connection, trying up to 300 times at 100 ms, about 30 seconds; if the port
 * never opens, the constructor still returns and the facts fail on their calls.
 */
using System;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using WCFServiceLibrary1;
using Xunit;

namespace Tests
{
    public class ConsoleApplication : RunningProgram
    {
        public ConsoleApplication() : base("mono", "ConsoleApplication1.exe")
        {
            for (int i = 0; i < 300; i++)
            {
                try { new TcpClient("localhost", 1800).Close(); return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }
    }

    /// <summary>Program A: Service1 served by ConsoleApplication1.</summary>
    public class ServiceTests : IClassFixture<ConsoleApplication>
    {
        /// <summary>
        /// xUnit creates a new class instance for each fact, so each fact gets its own channel.
        /// </summary>
        private readonly IService1 service = RunningProgram.Client<IService1>("http://localhost:1800/Service1");

        [Fact]
        public void MyOperation1GreetsWithTheGrade()
        {
            Assert.Equal("Hello: Ann I got an B", service.MyOperation1("Ann", Test.B));
        }

        [Fact]
        public void MyOperation2GreetsTheFirstName()
        {
            Assert.Equal("Hello: Ann", service.MyOperation2(new DataContract1 { FirstName = "Ann", LastName = "Lee" }));
        }

        [Fact]
        public void MyOperation3ReturnsTheFirstPerson()
        {
            DataContract1 first = service.MyOperation3(new[] {
                new DataContract1 { FirstName = "Ann", LastName = "Lee" },
                new DataContract1 { FirstName = "Bob", LastName = "Ray" } });
            Assert.Equal("Ann Lee", first.FirstName + " " + first.LastName);
        }

        [Fact]
        public void MyOperation4ReturnsTheFirstString()
        {
            Assert.Equal("one", service.MyOperation4(new[] { "one", "two" }));
        }

        [Fact]
        public void MyOperation5ReturnsTheSameGuid()
        {
            Guid id = Guid.NewGuid();
            Assert.Equal(id, service.MyOperation5(id));
        }

        /// <summary>
        /// An empty array has no first element to return; ThrowsAny accepts FaultException or any
        /// subclass of it.
        /// </summary>
        [Fact]
        public void EmptyArraysReachTheCallerAsFaults()
        {
            Assert.ThrowsAny<FaultException>(() => service.MyOperation3(new DataContract1[0]));
            Assert.ThrowsAny<FaultException>(() => service.MyOperation4(new string[0]));
        }
    }
}
