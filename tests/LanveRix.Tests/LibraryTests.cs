/*
 * Exercises three libraries inside the test process: the Monas provider's settings dialog, the
 * Translator's CSV lookups and control translation, and Tasker.Sender posting JSON over HTTP. The
 * dialog is opened on its own STA thread and acted on through Invoke. The settings file and the
 * Translator's static paths are process-wide state, so finally blocks put them back. Sender is
 * given its text through unmanaged memory and talks to a local HttpListener that answers each
 * request with the next status from a queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LanveRix.External.MonasNet;
using Tasker;
using Translator;
using Xunit;

namespace LanveRix.Tests
{
    /// <summary>
    /// The settings dialog, the Translator and Tasker.Sender.
    /// </summary>
    public class LibraryTests
    {
        static readonly string Dir = Path.GetDirectoryName(typeof(LibraryTests).Assembly.Location);

        /// <summary>Opens ShowConfig on its own thread and runs the action on the dialog.</summary>
        static void Dialog(MonasNetProvider provider, Action<SettingsFrm> action)
        {
            // ShowConfig runs on a new STA thread, as WinForms needs. The test thread polls
            // Application.OpenForms until the SettingsFrm exists and has a handle, since Invoke
            // needs one.
            Thread ui = new Thread(provider.ShowConfig);
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            SettingsFrm form = null;
            Assert.True(HostFixture.Until(() => (form = Application.OpenForms.OfType<SettingsFrm>().FirstOrDefault()) != null && form.IsHandleCreated));
            // Invoke runs the action on the dialog's thread and waits for it. The actions here
            // press Cancel or OK, after which ShowConfig's thread must end within 10 seconds.
            form.Invoke(new Action(() => action(form)));
            Assert.True(ui.Join(10000));
        }

        [Fact]
        public void SettingsDialogIsTranslatedAndOkSavesAndApplies()
        {
            string file = Path.Combine(Dir, "MonasNetSettings.xml");
            // The shipped settings are kept so that the finally block can write them back.
            string shipped = File.ReadAllText(file);
            MonasNetProvider provider = new MonasNetProvider();
            try
            {
                Dialog(provider, form =>
                {
                    Assert.Equal("Monas provider settings", form.Text);
                    Assert.Equal("SQL server", form.Controls["sqlServerLbl"].Text);
                    Assert.Equal("Cancel", form.Controls["cancelBtn"].Text);
                    // The dialog shows the saved server. After the change, Cancel must leave the
                    // file exactly as shipped.
                    Assert.Equal("127.0.0.1,1433", form.SQLServer);
                    form.SQLServer = "elsewhere";
                    ((Button)form.CancelButton).PerformClick();
                });
                Assert.Equal(shipped, File.ReadAllText(file));

                Dialog(provider, form =>
                {
                    form.SQLUser = "someone";
                    form.ServerPort = 22011;
                    ((Button)form.AcceptButton).PerformClick();
                });
                // OK writes the new user and port to the file and applies them. A client on 22011
                // is then asked for its user id, showing the provider now listens there.
                string saved = File.ReadAllText(file);
                Assert.Contains("<SQLUserName>someone</SQLUserName>", saved);
                Assert.Contains("<ServerPort>22011</ServerPort>", saved);
                using (RpcClient dispatcher = new RpcClient(22011))
                    dispatcher.Expect<LanveRix.RPC.PowerMessages.RPCUserID>();
            }
            finally
            {
                provider.Dispose();
                File.WriteAllText(file, shipped);
            }
        }

        [Fact]
        public void TranslatorLooksUpTextsHintsAndControls()
        {
            try
            {
                // The Translator keeps static paths, so together these point it at
                // data/Translator.csv.
                Translation.SetFullPath(Path.Combine(Dir, "data"));
                Translation.SetRelativePath("");
                Translation.SetTranslationFile("Translator.csv");
                List<string> languages;
                Assert.True(Translation.LoadAvailableLanguages(out languages));
                Assert.Equal(new[] { "en", "lv" }, languages);

                Assert.True(Translation.LoadTranslationFor("lv"));
                Assert.Equal("Sveiki", Translation.TranslateText("hello"));
                Assert.Equal("Sveicina", Translation.TranslateHint("hello"));
                Assert.Equal("Viens" + Environment.NewLine + "Divi", Translation.TranslateWithNewLine("lines", TranslationType.Text));
                // A key with no entry comes back wrapped in question marks, for both text and
                // hint.
                Assert.Equal("?nothing?", Translation.TranslateText("nothing"));
                Assert.Equal("?nothing?", Translation.Translate("nothing").HintValue);

                // Loading de succeeds even though de is not listed, and hello then gives "Hello".
                Assert.True(Translation.LoadTranslationFor("de"));
                Assert.Equal("Hello", Translation.TranslateText("hello"));

                using (Form form = new Form { Name = "mainFrm" })
                {
                    Label label = new Label { Name = "helloLbl" };
                    TextBox box = new TextBox { Name = "helloTxt", Text = "typed" };
                    MenuStrip menu = new MenuStrip();
                    ToolStripMenuItem file = new ToolStripMenuItem { Name = "fileMnu" };
                    file.DropDownItems.Add(new ToolStripMenuItem { Name = "openMnu" });
                    menu.Items.Add(file);
                    DataGridView grid = new DataGridView();
                    grid.Columns.Add("name", "");
                    CheckedListBox list = new CheckedListBox();
                    list.Items.Add("red");
                    form.Controls.AddRange(new Control[] { label, box, menu, grid, list });

                    // Translates the form's own text, the label, the menu item and its drop-down
                    // item, the grid column header and the list item. The TextBox keeps the text
                    // typed into it.
                    Translation.TranslateControls(form);
                    Assert.Equal(new[] { "Main window", "Hello", "typed", "File", "Open", "Name", "Red" },
                        new[] { form.Text, label.Text, box.Text, file.Text, file.DropDownItems[0].Text, grid.Columns[0].HeaderText, list.Items[0].ToString() });
                }

                string header = Path.Combine(Path.GetTempPath(), "header-" + Guid.NewGuid().ToString("N") + ".csv");
                Translation.SetFullPath(Path.GetDirectoryName(header));
                Translation.SetTranslationFile(Path.GetFileName(header));
                // Each of these headers makes LoadAvailableLanguages return false: a first column
                // named Id instead of Key, en with a text column but no hint column, and lv with
                // text but no hint.
                foreach (string bad in new[] { "Key;en_T", "Id;en_T;en_H", "Key;en_T;en_H;lv_T" })
                {
                    File.WriteAllText(header, bad + "\nhello;a;b;c\n");
                    Assert.False(Translation.LoadAvailableLanguages(out languages), bad);
                }
                // en_T and de_H make no complete language, so the list loads empty and loading en
                // then fails.
                File.WriteAllText(header, "Key;en_T;de_H\nhello;a;b\n");
                Assert.True(Translation.LoadAvailableLanguages(out languages));
                Assert.Empty(languages);
                Assert.False(Translation.LoadTranslationFor("en"));
                File.Delete(header);
            }
            finally
            {
                // Resets the static paths to Language and ManagerServer.csv and reloads en.
                Translation.SetFullPath("");
                Translation.SetRelativePath("Language");
                Translation.SetTranslationFile("ManagerServer.csv");
                Translation.LoadTranslationFor("en");
            }
        }

        static int Native(string text, Func<IntPtr, int, int> use)
        {
            // Copies the UTF-8 bytes of the text into unmanaged memory with no terminating zero
            // and passes the pointer and byte count to use. The memory is freed even if use
            // throws. For example, "café" is 5 bytes: 3 for "caf" and 2 for "é".
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            IntPtr memory = Marshal.AllocHGlobal(bytes.Length);
            try
            {
                Marshal.Copy(bytes, 0, memory, bytes.Length);
                return use(memory, bytes.Length);
            }
            finally
            {
                Marshal.FreeHGlobal(memory);
            }
        }

        [Fact]
        public void TaskerPostsJsonAndReturnsTheStatus()
        {
            const string url = "http://127.0.0.1:22021/tasks/";
            // The listener thread serves one request per queued status, in the order 200, 404,
            // 500. For each it records the method, the Authorization header, the content type and
            // the body.
            Queue<int> statuses = new Queue<int>(new[] { 200, 404, 500 });
            List<string> received = new List<string>();
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                Thread server = new Thread(() =>
                {
                    while (statuses.Count > 0)
                    {
                        HttpListenerContext context = listener.GetContext();
                        using (StreamReader body = new StreamReader(context.Request.InputStream))
                            received.Add(context.Request.HttpMethod + " " + context.Request.Headers["Authorization"] + " " + context.Request.ContentType + " " + body.ReadToEnd());
                        context.Response.StatusCode = statuses.Dequeue();
                        context.Response.Close();
                    }
                });
                server.IsBackground = true;
                server.Start();

                // Sender id 3 gets its URL and API key, each passed as a pointer and a byte
                // length.
                Sender.AddSender(3);
                Native(url, (p, n) => { Sender.SetURL(3, p, n); return 0; });
                Native("key-1", (p, n) => { Sender.SetAPI(3, p, n); return 0; });
                Assert.Equal(200, Native("{\"name\":\"café\"}", (p, n) => Sender.Send(3, p, n)));
                Assert.Equal("POST Bearer key-1 application/json {\"name\":\"caf\\u00e9\"}", received[0]);
                Assert.Equal(404, Native("{}", (p, n) => Sender.Send(3, p, n)));
                Assert.Equal(500, Native("{}", (p, n) => Sender.Send(3, p, n)));
                // Sending on id 4, which was never added, gives 400.
                Assert.Equal(400, Native("{}", (p, n) => Sender.Send(4, p, n)));
                Sender.RemoveSender(3);
            }
        }
    }
}
