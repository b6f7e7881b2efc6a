/*
 * Runs the SFTP listener from a per-test settings copy on a free loopback port and talks to it
 * through TestClient. Each test calls Start first, since Dispose stops m_Listener and deletes
 * m_strFolder, both set there. The tests cover port binding, key exchange with two algorithm sets,
 * a server-started re-key, and disconnects for a failed negotiation, a bad MAC, a bad version
 * line, an idle timeout and the client's own disconnect. Expected disconnect texts come from
 * Core.GetString, so they follow the resources.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Xml;
using SSHCommonAPI.Transport;
using SSHServerAPI;
using UtilAPI;
using Xunit;

namespace Tests
{
	// The real listener and transport on loopback, with a client made of the project's client-side calls.
	public class TransportTests : IDisposable
	{
		private string m_strFolder;
		private SSHListener m_Listener;

		public void Dispose()
		{
			m_Listener.Stop();
			UtilAPI.Core.Cleanup();
			Environment.SetEnvironmentVariable("SSHSERVER_SETTINGS", null);
			try { Directory.Delete(m_strFolder, true); } catch(IOException) { }
		}

		private static int FreePort()
		{
			// Port 0 makes the system pick an unused port, which is read and released for the
			// settings to use.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int nPort = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return nPort;
		}

		// Starts the SFTP listener of a settings copy on a free port; attributes are set on it.
		private SSHListener Start(params string[] attributes)
		{
			int nPort = FreePort();
			m_strFolder = LoopbackSession.NewSettings(delegate(XmlElement settings)
			{
				XmlElement listener = (XmlElement)settings.SelectSingleNode("Listener[@Service='SFTP']");
				listener.SetAttribute("Port", nPort.ToString());
				// Attributes come as name and value pairs, such as "NetworkTimeout", "1".
				for(int i = 0; i < attributes.Length; i += 2)
					listener.SetAttribute(attributes[i], attributes[i + 1]);
			});
			// NewSettings has already loaded the edited copy, so this is the listener on the free
			// port.
			m_Listener = (SSHListener)UtilAPI.Core.GetListeners(delegate { return new SSHListener(); }, ServiceType.SFTP)[0];
			m_Listener.Start();
			return m_Listener;
		}

		private string Log
		{
			get { return File.ReadAllText(Path.Combine(m_strFolder, "sshserver.log")); }
		}

		[Fact]
		public void AListenerBindsItsPortOnceAndStopFreesIt()
		{
			Assert.True(Start().Listening);
			// A second listener from the same settings wants the same port, so it cannot listen
			// until the first one stops.
			SSHListener second = (SSHListener)UtilAPI.Core.GetListeners(delegate { return new SSHListener(); }, ServiceType.SFTP)[0];
			second.Start();
			Assert.False(second.Listening);
			m_Listener.Stop();
			second.Start();
			Assert.True(second.Listening);
			second.Stop();
		}

		[Fact]
		public void KeysAreExchangedAndCompressedPacketsFlowBothWaysUntilTheLicenceCheck()
		{
			Start("CompressionAlgs", "zlib,none", "Banner", "Hello {0}");
			// Each row holds kex, host key, cipher, MAC and compression.
			string[,] cases = { { "diffie-hellman-group1-sha1", "ssh-dss", "aes256-cbc", "hmac-md5", "zlib" },
								{ "diffie-hellman-group14-sha1", "ssh-rsa", "3des-cbc", "hmac-sha1", "none" } };
			for(int c = 0; c < 2; c++)
			{
				using(TestClient client = new TestClient(m_Listener.Port))
				{
					client.SendVersion(TestClient.Version + "\r\n");
					Assert.StartsWith("SSH-2.0-", client.ServerVersion);
					client.KeyExchange(cases[c, 0], cases[c, 1], cases[c, 2], cases[c, 3], cases[c, 4], null);

					client.Send(PacketType.SSH_MSG_SERVICE_REQUEST, "ssh-userauth");
					Assert.Equal("ssh-userauth", TestClient.Stream(TestClient.Expect(client.Receive(), PacketType.SSH_MSG_SERVICE_ACCEPT)).ReadPrefixedString());
					Assert.Equal("Hello 127.0.0.1", TestClient.Stream(TestClient.Expect(client.Receive(), PacketType.SSH_MSG_USERAUTH_BANNER)).ReadPrefixedString());

					// The licence check refuses the login, whatever the settings say.
					client.Send(PacketType.SSH_MSG_USERAUTH_REQUEST, "alice", "ssh-connection", "password", false, "alice-pw");
					// Reason 7 is the RFC 4253 code for a service not available.
					Assert.Equal("7 " + UtilAPI.Core.GetString("Error.Expired"), TestClient.Disconnect(client.Receive()));
				}
			}
		}

		[Fact]
		public void AReKeyTheServerStartsCompletesAndTrafficGoesOn()
		{
			Start();
			// The second time a packet with a bad MAC is held back during the re-key: it is still checked.
			foreach(bool bBadMac in new bool[] { false, true })
			using(TestClient client = new TestClient(m_Listener.Port))
			{
				client.SendVersion(TestClient.Version + "\r\n");
				client.KeyExchange("diffie-hellman-group14-sha1", "ssh-rsa", "aes128-cbc", "hmac-sha1", "none", null);
				client.Send(PacketType.SSH_MSG_SERVICE_REQUEST, "ssh-userauth");
				TestClient.Expect(client.Receive(), PacketType.SSH_MSG_SERVICE_ACCEPT);
				TestClient.Expect(client.Receive(), PacketType.SSH_MSG_USERAUTH_BANNER);

				// The listener's private list of transports is read by reflection; the last entry
				// is taken as this client's connection.
				ArrayList transports = (ArrayList)typeof(SSHListener).GetField("m_lstTransports", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(m_Listener);
				((SSHServerAPI.Transport.Core)transports[transports.Count - 1]).StartReKex();
				// The server's KEXINIT is read here and handed to KeyExchange, which would
				// otherwise wait for it.
				byte[] kexInit = client.Receive();
				// The IGNORE goes out under the old keys before the client's KEXINIT.
				if(bBadMac)
					client.Send(new PacketOut(PacketType.SSH_MSG_IGNORE), true);
				client.KeyExchange("diffie-hellman-group1-sha1", "ssh-dss", "aes256-cbc", "hmac-md5", "none", kexInit);

				// With the bad MAC sent, the server disconnects with reason 5 (MAC error) before
				// any login, so a login is tried only without it.
				if(!bBadMac)
					client.Send(PacketType.SSH_MSG_USERAUTH_REQUEST, "alice", "ssh-connection", "none");
				Assert.Equal(bBadMac ? "5 " + UtilAPI.Core.GetString("Error.MacNotMatch") : "7 " + UtilAPI.Core.GetString("Error.Expired"), TestClient.Disconnect(client.Receive()));
			}
		}

		[Fact]
		public void NoMatchingAlgorithmOrABadMacDisconnects()
		{
			Start();
			using(TestClient client = new TestClient(m_Listener.Port))
			{
				client.SendVersion(TestClient.Version + "\r\n");
				string[] one = { "diffie-hellman-group1-sha1" }, rsa = { "ssh-rsa" }, cipher = { "none" }, mac = { "hmac-sha1" }, comp = { "none" };
				PacketOut init = new PacketOut();
				// Both ciphers are "none", which the server does not offer. The KEXINITs are still
				// exchanged, then reason 3 (key exchange failed) follows.
				init.BuildKexInit(one, rsa, cipher, cipher, mac, mac, comp, comp, new string[0], new string[0], false);
				client.Send(init);
				TestClient.Expect(client.Receive(), PacketType.SSH_MSG_KEX_INIT);
				Assert.Equal("3 " + UtilAPI.Core.GetString("Error.NoClientEncAlgo"), TestClient.Disconnect(client.Receive()));
			}
			using(TestClient client = new TestClient(m_Listener.Port))
			{
				client.SendVersion(TestClient.Version + "\r\n");
				client.KeyExchange("diffie-hellman-group1-sha1", "ssh-rsa", "aes128-cbc", "hmac-sha1", "none", null);
				PacketOut request = new PacketOut(PacketType.SSH_MSG_SERVICE_REQUEST);
				request.Payload.WritePrefixedString("ssh-userauth");
				// The first packet after keys carries the spoiled MAC.
				client.Send(request, true);
				Assert.Equal("5 " + UtilAPI.Core.GetString("Error.MacNotMatch"), TestClient.Disconnect(client.Receive()));
			}
		}

		[Fact]
		public void ConnectionsEndOnABadVersionLineAnIdleTimeoutOrTheClientsDisconnect()
		{
			// A timeout of 1 that the 2100 ms sleep below passes.
			Start("NetworkTimeout", "1");
			using(TestClient client = new TestClient(m_Listener.Port))
			{
				// A 1.x version is refused with reason 8 before any key exchange.
				client.SendVersion("SSH-1.5-Old\r\n");
				Assert.Equal("8 " + UtilAPI.Core.GetString("Error.UnsupportedVersion"), TestClient.Disconnect(client.Receive()));
			}
			using(TestClient client = new TestClient(m_Listener.Port))
			{
				// 256 characters with no line end, refused as too long.
				client.SendVersion(new string('x', 256));
				Assert.Equal("8 " + UtilAPI.Core.GetString("Error.VersionTooLong"), TestClient.Disconnect(client.Receive()));
			}
			using(TestClient client = new TestClient(m_Listener.Port))
			{
				// No channel and nothing received past NetworkTimeout: the heartbeat closes it.
				client.SendVersion(TestClient.Version + "\r\n");
				TestClient.Expect(client.Receive(), PacketType.SSH_MSG_KEX_INIT);
				Thread.Sleep(2100);
				// The heartbeat is called directly instead of waiting for its timer.
				m_Listener.OnHeartbeat();
				// The server closes without a DISCONNECT, so ReadBytes finds the end of the
				// stream.
				Assert.Throws<EndOfStreamException>(delegate { client.Receive(); });
			}
			using(TestClient client = new TestClient(m_Listener.Port))
			{
				client.SendVersion(TestClient.Version + "\r\n");
				client.KeyExchange("diffie-hellman-group1-sha1", "ssh-rsa", "aes128-cbc", "hmac-sha1", "none", null);
				// Reason 11 is by application, with "bye" as its description and an empty language
				// tag; the log must name both.
				client.Send(PacketType.SSH_MSG_DISCONNECT, (uint)11, "bye", "");
				Assert.Throws<EndOfStreamException>(delegate { client.Receive(); });
				Assert.Contains(UtilAPI.Core.FormatString(UtilAPI.Core.GetString("Info.ClientClosed"), ""), Log);
				Assert.Contains(DisconnectCode.BY_APPLICATION + "(bye)", Log);
			}
		}
	}
}
