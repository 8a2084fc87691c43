// Test helper: run as its own process (mono CoreRelay.Tests.exe ROOT SSLPORT), it installs and starts
// CoreRelay there and then chooses 終了 in the tray, so a test can watch the program end.
using System.Threading;
using Program = jp.or.telredor.ebidfw.relay.CoreRelay;

namespace CoreRelay.Tests
{
	public static class ExitHost
	{
		public static int Main(string[] args)
		{
			ProgramFixture.Install(args[0], int.Parse(args[1]));
			new Thread(() => Program.Main(new string[0])) { IsBackground = true }.Start();
			ProgramFixture.WaitUntil(() => ProgramFixture.Listens(int.Parse(args[1])), 180, "the HTTPS server did not start");
			ProgramFixture.ClickTrayItem("終了");
			Thread.Sleep(60000);
			return 1;
		}
	}
}
