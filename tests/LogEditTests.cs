using CommonGUI;
using Xunit;

namespace Tests
{
	public class LogEditTests
	{
		[Fact]
		public void LogEditKeepsItsLinesAndClearEmptiesIt()
		{
			using(LogEdit log = new LogEdit())
			{
				log.AppendText("first line\n");
				log.AppendText("second line\n");
				Assert.Equal("first line\nsecond line\n", log.Text);
				// The newest line stays in view: the caret sits at the end.
				Assert.Equal(log.TextLength, log.SelectionStart);

				log.Clear();
				Assert.Equal("", log.Text);
			}
		}
	}
}
