/*
 * Tests UtilAPI's Core string lookup and formatting, and StringSet's algorithm matching, where a
 * flag picks whose list order decides.
 */
using UtilAPI;
using Xunit;

namespace Tests
{
	public class StringTests
	{
		[Fact]
		public void GetStringAndFormatStringFillAnIdsArguments()
		{
			Assert.Equal("Authentication with method password failed.", Core.FormatString(Core.GetString("Error.FailedAuth"), "password"));
		}

		[Fact]
		public void AStringTheResourceDoesNotHoldComesBackAsItIs()
		{
			Assert.Equal("Packet too long: {0}", Core.GetString("Packet too long: {0}"));
			Assert.Equal("Packet too long: 70000", Core.FormatString(Core.GetString("Packet too long: {0}"), 70000));
		}

		[Fact]
		public void SelectFirstMatchFollowsTheOrderOfTheSideItIsTold()
		{
			StringSet server = new StringSet();
			server.Append(new string[] { "aes256-cbc", "aes128-cbc", "3des-cbc" });
			string[] client = { "3des-cbc", "aes128-cbc" };

			// With true the client's order wins, so its first entry the server also holds,
			// 3des-cbc, is chosen. With false the server's order wins: aes256-cbc is not offered
			// by the client, so aes128-cbc is chosen.
			Assert.True(server.SelectFirstMatch(client, true));
			Assert.Equal("3des-cbc", server.Selected);
			Assert.True(server.SelectFirstMatch(client, false));
			Assert.Equal("aes128-cbc", server.Selected);

			// No match leaves the selection as it was.
			Assert.False(server.SelectFirstMatch(new string[] { "blowfish-cbc" }, true));
			Assert.Equal("aes128-cbc", server.Selected);
		}
	}
}
