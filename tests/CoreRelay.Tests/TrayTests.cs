/*
 * Clicks the tray items and drives the windows they open, as a person would: editing and saving
 * the white list, the version window, deleting one site's cache and then all caches, and opening
 * the log folder. Forms are found by type or title and belong to the relay's UI thread, so every
 * control access goes through Invoke or BeginInvoke. BeginInvoke is used wherever the action opens
 * a modal dialog. Invoke would not return until that dialog closed, and the test must answer the
 * dialog first.
 */
using System.IO;
using System.Linq;
using System.Web;
using System.Windows.Forms;
using jp.or.telredor.ebidfw.relay;
using jp.or.telredor.ebidfw.relay.ui;
using Xunit;

namespace CoreRelay.Tests
{
	/// <summary>The tray menu's items, used as a person would.</summary>
	[Collection("program")]
	public class TrayTests
	{
		private readonly ProgramFixture program;

		public TrayTests(ProgramFixture program)
		{
			this.program = program;
		}

		private static string MessageBoxText(string contains)
		{
			// The message box is matched by type name, and its text is read from the non-public
			// field msgbox_text, so only a box containing the wanted text is answered.
			Form box = ProgramFixture.WaitForm(f => f.GetType().Name == "MessageBoxForm" && ((string)f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(f)).Contains(contains));
			return ProgramFixture.Answer(box, DialogResult.OK);
		}

		[Fact]
		public void WhiteListAddsDeletesAndSavesEntries()
		{
			string file = Path.Combine(program.PropDir, "EbWhiteList.txt");
			File.WriteAllLines(file, new[] { "https://old.example" });
			ProgramFixture.ClickTrayItem("許可URLリスト登録");
			Form form = ProgramFixture.WaitForm(f => f is WhiteList);
			ProgramFixture.Press(form, "addButton");
			ProgramFixture.Type(form, "urlBox", "https://new.example");
			ProgramFixture.Press(form, "addButton");
			// Index 0 is the old entry, which the saved file no longer contains afterwards.
			form.Invoke((System.Action)(() => ((ListView)form.Controls.Find("whitelistView", true)[0]).Items[0].Selected = true));
			ProgramFixture.Press(form, "deleteButton");
			// Closing asks whether to save (the title has leading spaces). "Yes" saves the list
			// and brings up the "saved" message.
			form.BeginInvoke((System.Action)(() => form.Close()));
			ProgramFixture.Answer(ProgramFixture.WaitForm("       許可URLリスト登録"), DialogResult.Yes);
			MessageBoxText("保存しました。");
			// WhiteListRun goes false once the window has really closed.
			ProgramFixture.WaitUntil(() => !WhiteList.WhiteListRun, 30, "the window did not close");
			Assert.Equal(new[] { "https://new.example" }, File.ReadAllLines(file));
			// The boot page shows the saved list right away.
			Assert.Contains("['https://new.example']", program.Get("/boot"));
		}

		[Fact]
		public void VersionShowsTheVersion()
		{
			ProgramFixture.ClickTrayItem("バージョン情報表示");
			Form form = ProgramFixture.WaitForm(f => f is VersionInfo);
			Assert.Contains(global::CoreRelay.Properties.Resources.Version, (string)form.Invoke((System.Func<string>)(() => form.Controls.Find("versionLabel", true)[0].Text)));
			ProgramFixture.Press(form, "oKButton");
			ProgramFixture.WaitUntil(() => !VersionInfo.VersionInfoRun, 30, "the window did not close");
		}

		[Fact]
		public void CacheDeletesOneSiteThenAll()
		{
			string[] sites = { "https://one.example/app/", "https://two.example/app/", "https://three.example/app/" };
			foreach (string site in sites)
			{
				// Opening a session is enough to create the site's cache folder, so each client is
				// disposed at once.
				program.Open(site).Dispose();
			}
			ProgramFixture.ClickTrayItem("キャッシュ削除");
			Form form = ProgramFixture.WaitForm(f => f is CacheListConfiguratorPanel);
			var list = (ListView)form.Controls.Find("CacheListView", true)[0];
			string[] shown = (string[])form.Invoke((System.Func<string[]>)(() => list.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray()));
			// The list may also show sites from other tests. Only these three must all be in it.
			Assert.Subset(shown.ToHashSet(), sites.ToHashSet());
			form.Invoke((System.Action)(() => list.Items.Cast<ListViewItem>().First(i => i.Text == sites[0]).Selected = true));
			// BeginInvoke, because the click opens the modal delete confirmation.
			form.BeginInvoke((System.Action)(() => ((Button)form.Controls.Find("DeleteButton", true)[0]).PerformClick()));
			ProgramFixture.Answer(ProgramFixture.WaitForm("削除確認"), DialogResult.Yes);
			string folder = Path.Combine(program.CacheDir, HttpUtility.UrlEncode(sites[0]).Replace("%", "+"));
			ProgramFixture.WaitUntil(() => !Directory.Exists(folder), 30, "the site's cache was not deleted");
			// Deleting the selected site leaves the other sites' folders in place.
			Assert.True(Directory.Exists(Path.Combine(program.CacheDir, HttpUtility.UrlEncode(sites[1]).Replace("%", "+"))));
			form.BeginInvoke((System.Action)(() => ((Button)form.Controls.Find("DeleteAllButton", true)[0]).PerformClick()));
			ProgramFixture.Answer(ProgramFixture.WaitForm("削除確認"), DialogResult.Yes);
			// "Delete all" leaves no folders in the cache directory.
			ProgramFixture.WaitUntil(() => Directory.GetDirectories(program.CacheDir).Length == 0, 30, "the caches were not deleted");
			form.BeginInvoke((System.Action)(() => form.Close()));
		}

		[Fact]
		public void LogFolderGoesToTheFileManager()
		{
			ProgramFixture.ClickTrayItem("ログ参照");
			ProgramFixture.WaitUntil(() => File.Exists(program.FileManagerLog), 30, "the file manager was not started");
			// The trimmed content of FileManagerLog must be the log folder under AppDir.
			Assert.Equal(Path.Combine(program.AppDir, "log"), File.ReadAllText(program.FileManagerLog).Trim());
		}
	}
}
