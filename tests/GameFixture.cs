using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OneMapToRuleThemAll.Tests
{
    /// <summary>
    /// The game started once per test run as the host example starts it: the real plug-in loaded through
    /// the Chainloader stand-in, a world hosted with a local player. Harmony patches are global to the
    /// process, so every test that needs the running game shares this one.
    /// </summary>
    public sealed class GameFixture : IDisposable
    {
        public readonly GameHost Host;
        public readonly string Root;

        public GameFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "om-tests-" + Guid.NewGuid().ToString("N"));
            Host = new GameHost { Root = Root, Server = true, Port = 0, World = "TestWorld", PlayerName = "Host" };
            Host.Start(typeof(Plugin).Assembly);
            Frames(10);
        }

        public int Port => ZNet.instance.GetHostPort();

        public void Frames(int count, params TestPeer[] peers)
        {
            for (int i = 0; i < count; i++)
            {
                Host.Frame();
                foreach (TestPeer peer in peers) peer.Rpc.Update();
                System.Threading.Thread.Sleep(2);
            }
        }

        /// <summary>Runs frames until the condition holds (or about five seconds pass).</summary>
        public bool FramesUntil(Func<bool> done, params TestPeer[] peers)
        {
            for (int i = 0; i < 1500 && !done(); i++) Frames(1, peers);
            return done();
        }

        /// <summary>A second player on loopback: a plain ZRpc that does a modded client's handshake.</summary>
        public TestPeer Connect(string playerName, string modVersion = "2.8.3", params string[] listen)
        {
            var peer = new TestPeer(new ZRpc(ZSocket.Connect("127.0.0.1", Port)));
            peer.Listen(listen);
            peer.Rpc.Register<ZPackage>("PeerInfo", (rpc, pkg) => peer.Ready = true);
            peer.Rpc.Register<int>("Error", (rpc, status) => peer.Error = status);
            if (modVersion != null) peer.Rpc.Invoke("OM_Version", modVersion);
            var info = new ZPackage();
            info.Write(ZNet.c_gameVersion);
            info.Write(DateTime.Now.Ticks);
            info.Write(playerName);
            info.Write(Vector3.zero);
            info.Write(true);
            peer.Rpc.Invoke("PeerInfo", info);
            FramesUntil(() => peer.Ready || peer.Error != 0, peer);
            return peer;
        }

        public void Dispose()
        {
            ZNet.instance?.Shutdown();
            HostLoop.Frame(GameHost.FrameSeconds);
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    public sealed class TestPeer : IDisposable
    {
        public readonly ZRpc Rpc;
        public bool Ready;
        public int Error;
        /// <summary>Every package received under each name the test listens to.</summary>
        public readonly Dictionary<string, List<ZPackage>> Received = new Dictionary<string, List<ZPackage>>();

        public TestPeer(ZRpc rpc) { Rpc = rpc; }

        public void Listen(params string[] names)
        {
            foreach (string name in names)
            {
                Received[name] = new List<ZPackage>();
                Rpc.Register<ZPackage>(name, (rpc, pkg) => Received[name].Add(pkg));
            }
        }

        public void Dispose() => Rpc.Dispose();
    }

    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }
}
