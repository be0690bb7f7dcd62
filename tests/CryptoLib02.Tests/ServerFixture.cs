using System;
using System.IO;
using VeltaraServer;
using Xunit;

namespace CryptoLib02.Tests
{
    /// <summary>
    /// The stand-in server on the port the test certificates name, shared by the tests that
    /// reach it.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public ServerFixture()
        {
            Folder = TestFiles.NewFolder();
            Server = new StandInServer(8765, Folder, Path.Combine(TestFiles.Root, "stubs", "ca"));
            Server.Start();
        }

        public StandInServer Server { get; private set; }

        public string Folder { get; private set; }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
