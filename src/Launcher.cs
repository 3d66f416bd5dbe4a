/*
 * Builds the main window of a Counter-Strike 1.6 server browser. The window is a right-to-left
 * form with a row of game buttons, a search and filter row, a grid of servers and a paging row.
 * Server pages come from Feed.Read through one shared HttpClient, and RefreshList fills the grid
 * and stores page and pages, which decide whether the previous and next buttons are enabled.
 * Actions that need the game call GameClient.GameDirectory first and fall back to PrepareGame when
 * it returns null. The fetching and menuUpdating flags stop list loads and menu writes from
 * overlapping, and a ten-second timer keeps the game status label current.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Elderio {
    internal sealed class Launcher : Form {
        /// <summary>
        /// Shared palette for the form, the grid and the buttons; Amber marks the title, the
        /// selected row and the join button.
        /// </summary>
        private static readonly Color Background = Color.FromArgb(16, 18, 20),
            Surface = Color.FromArgb(27, 30, 33), TextColor = Color.FromArgb(244, 240, 233),
            Amber = Color.FromArgb(243, 185, 107);

        /// <summary>
        /// Created once per window, reused by every list load and menu sync, and released in
        /// Dispose.
        /// </summary>
        private readonly HttpClient http = Feed.CreateClient();
        private readonly DataGridView grid = new DataGridView();
        private readonly TextBox search = new TextBox();
        private readonly CheckBox boosted = new CheckBox();
        private readonly Label status = new Label();
        /// <summary>
        /// Assigned in the constructor; RefreshList sets their Enabled state from page and pages
        /// after each load.
        /// </summary>
        private readonly Button previous, next;
        private readonly Label gameStatus = new Label();
        private readonly Button setupGame;
        /// <summary>
        /// This is a Windows Forms timer, so Tick runs on the UI thread and CheckGame can update
        /// the labels directly.
        /// </summary>
        private readonly Timer readiness = new Timer();
        /// <summary>
        /// Both values start at 1 and change only after a successful catalogue read, so a failed
        /// first load leaves both paging buttons disabled.
        /// </summary>
        private int page = 1, pages = 1;
        /// <summary>
        /// Set while RefreshList awaits the feed; further refresh requests made during that time
        /// are dropped, not queued.
        /// </summary>
        private bool fetching;
        /// <summary>
        /// Set during SyncMenu's fetch and install; RestoreMenu also checks it so a restore cannot
        /// run in the middle of a sync.
        /// </summary>
        private bool menuUpdating;

        /// <summary>
        /// When installGame is true and no game directory is found once the window is shown,
        /// PrepareGame runs before the first list load.
        /// </summary>
        public Launcher(bool installGame) {
            Text = "Elderio | Counter-Strike 1.6 Server Browser";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            MinimumSize = new Size(1080, 560);
            Size = new Size(1080, 680);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Background;
            ForeColor = TextColor;
            Font = new Font("Segoe UI", 10F);
            // The whole form is mirrored for right-to-left text; the title below opts out with
            // RightToLeft.No.
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;

            // The five rows hold, in order, the title, the game actions, the filters, the grid
            // (which takes the remaining height) and the server actions. Each control lands in the
            // row matching the order in which it is added.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 1, RowCount = 5 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 55));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            Controls.Add(layout);

            var title = new Label {
                Text = "ELDERIO.  /  Counter-Strike 1.6",
                ForeColor = Amber,
                Font = new Font("Segoe UI", 21F, FontStyle.Bold),
                Dock = DockStyle.Fill,
                RightToLeft = RightToLeft.No
            };
            layout.Controls.Add(title);

            var gameActions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true };
            var play = MakeButton("تشغيل اللعبة");
            play.Click += (sender, args) => {
                // Any exception from GameClient.Play is shown in a message box so a failed launch
                // does not end the click handler unhandled.
                try { GameClient.Play(null); }
                catch (Exception error) { MessageBox.Show(this, error.Message, "Elderio"); }
            };
            gameStatus.AutoSize = true;
            gameStatus.Margin = new Padding(4, 8, 8, 4);
            setupGame = MakeButton("إعداد اللعبة");
            setupGame.Click += (sender, args) => PrepareGame();
            var maps = MakeButton("الخرائط");
            maps.Click += (sender, args) => GameClient.OpenPage("https://servers.example/?view=maps&game=cstrike");
            var menu = MakeButton("ربط قائمة اللعبة");
            // The button passes true so the outcome appears in message boxes; the automatic sync
            // in the Shown handler passes false and stays silent.
            menu.Click += async (sender, args) => await SyncMenu(true);
            var restore = MakeButton("استعادة قائمة اللعبة");
            restore.Click += (sender, args) => RestoreMenu();
            gameActions.Controls.AddRange(new Control[] { play, setupGame, maps, menu, restore, gameStatus });
            layout.Controls.Add(gameActions);

            var filters = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            search.Width = 215;
            search.MaxLength = 120;
            search.AccessibleName = "البحث عن سيرفر أو خريطة";
            search.KeyDown += async (sender, args) => {
                // Only Enter starts a search, always from page 1; SuppressKeyPress stops the text
                // box from processing that keystroke further.
                if (args.KeyCode != Keys.Return) { return; }
                args.SuppressKeyPress = true;
                await RefreshList(1);
            };
            boosted.Text = "Boost فقط";
            // When the bundled Game folder next to the executable is complete, the Boost-only
            // filter is forced on and locked.
            if (GameContent.Complete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Game"))) {
                boosted.Checked = true;
                boosted.Enabled = false;
            }
            boosted.AutoSize = true;
            // Checked is set above, before this handler is attached, so forcing the filter on does
            // not start an extra load during construction.
            boosted.CheckedChanged += async (sender, args) => await RefreshList(1);
            var refreshButton = MakeButton("بحث / تحديث");
            refreshButton.Click += async (sender, args) => await RefreshList(1);
            filters.Controls.AddRange(new Control[] { search, refreshButton, boosted });
            layout.Controls.Add(filters);

            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true;
            grid.RowHeadersVisible = false;
            grid.MultiSelect = false;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.BackgroundColor = Surface;
            grid.BorderStyle = BorderStyle.None;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(38, 41, 44);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = TextColor;
            grid.DefaultCellStyle.BackColor = Surface;
            grid.DefaultCellStyle.ForeColor = TextColor;
            grid.DefaultCellStyle.SelectionBackColor = Amber;
            grid.DefaultCellStyle.SelectionForeColor = Background;
            grid.RowTemplate.Height = 35;
            // Fill weights are relative: the six weights add up to 597, so the server column gets
            // 205/597, about a third of the grid width.
            AddColumn("السيرفر", 205);
            AddColumn("الخريطة", 105);
            AddColumn("اللاعبون", 62);
            AddColumn("الحالة", 62);
            AddColumn("العنوان", 115);
            AddColumn("Boost", 48);
            // A RowIndex of -1 is the header row, so double-clicking a header does not try to
            // join.
            grid.CellDoubleClick += (sender, args) => { if (args.RowIndex >= 0) { JoinServer(); } };
            layout.Controls.Add(grid);

            var serverActions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            var join = MakeButton("انضم عبر Steam");
            join.BackColor = Amber;
            join.ForeColor = Background;
            join.Click += (sender, args) => JoinServer();
            var copy = MakeButton("نسخ العنوان");
            copy.Click += (sender, args) => { Server selected = SelectedServer(); if (selected != null) { Clipboard.SetText(selected.Address); } };
            // The page arithmetic depends on RefreshList keeping these buttons disabled at the
            // first and last page.
            previous = MakeButton("السابق"); previous.Click += async (sender, args) => await RefreshList(page - 1);
            next = MakeButton("التالي"); next.Click += async (sender, args) => await RefreshList(page + 1);
            status.AutoSize = true;
            status.Margin = new Padding(4, 8, 4, 4);
            serverActions.Controls.AddRange(new Control[] { join, copy, previous, next, status });
            layout.Controls.Add(serverActions);

            readiness.Interval = 10000;
            readiness.Tick += (sender, args) => CheckGame();

            // Order matters here. The status check and timer start first, then optional setup,
            // then the list load. The silent menu sync runs last and only if NetworkMenu is
            // already installed in the game directory.
            Shown += async (sender, args) => {
                CheckGame();
                readiness.Start();
                if (installGame && GameClient.GameDirectory() == null) {
                    PrepareGame();
                }
                await RefreshList(1);
                string installed = GameClient.GameDirectory();
                if (installed != null && NetworkMenu.IsInstalled(installed)) {
                    await SyncMenu(false);
                }
            };
        }

        private Button MakeButton(string label) {
            return new Button { Text = label, AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = Surface,
                ForeColor = TextColor, Padding = new Padding(7, 2, 7, 2) };
        }

        private void AddColumn(string title, float fill) {
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = title, FillWeight = fill, SortMode = DataGridViewColumnSortMode.NotSortable });
        }

        /// <summary>
        /// The page actually shown comes from the reply, not from requestedPage. For example, if
        /// the feed answers page 3 of 3, previous is enabled and next is disabled.
        /// </summary>
        private async Task RefreshList(int requestedPage) {
            if (fetching) { return; }
            fetching = true;
            previous.Enabled = next.Enabled = false;
            status.Text = "جارٍ تحميل القائمة";
            try {
                Catalogue catalogue = await Feed.Read(http, requestedPage, search.Text, boosted.Checked);
                // The window may close while the request is pending; returning here avoids
                // touching disposed controls, and the finally block still clears fetching.
                if (IsDisposed) { return; }
                page = catalogue.page;
                pages = catalogue.pages;
                grid.Rows.Clear();
                foreach (Server item in catalogue.servers) {
                    // Rows without an address are skipped because joining and copying both need
                    // one; Tag keeps the Server for SelectedServer.
                    if (item.Address == null) { continue; }
                    int rowIndex = grid.Rows.Add(item.name, item.map,
                        item.online ? item.players + " / " + item.capacity : "—",
                        item.online ? "متصل" : "غير متصل",
                        item.Address,
                        item.boosted || item.boost_until != null ? "BOOST" : "");
                    grid.Rows[rowIndex].Tag = item;
                }
                // Uses catalogue.count rather than the rows added, so skipped rows do not change
                // the message; with results it reads like "2 / 5".
                status.Text = catalogue.count > 0 ? page + " / " + pages : "لا توجد نتائج";
            }
            catch (Exception error) when (error is HttpRequestException || error is TaskCanceledException ||
                error is ArgumentException || error is InvalidDataException || error is InvalidOperationException) {
                if (!IsDisposed) { status.Text = "تعذّر تحميل القائمة"; }
            }
            finally {
                fetching = false;
                if (!IsDisposed) {
                    previous.Enabled = page > 1;
                    next.Enabled = page < pages;
                }
            }
        }

        private Server SelectedServer() {
            // The cast uses as, so a row whose Tag is not a Server yields null, the same as having
            // no current row.
            return grid.CurrentRow == null ? null : grid.CurrentRow.Tag as Server;
        }

        /// <summary>
        /// The sync fetches Boost-only servers and writes them into the game's menu through
        /// NetworkMenu.Install. It refuses while the game is running and sends the user to
        /// PrepareGame when no game directory is found.
        /// </summary>
        private async Task SyncMenu(bool showResult) {
            if (menuUpdating) { return; }
            string gameDirectory = GameClient.GameDirectory();
            if (gameDirectory == null) { PrepareGame(); return; }
            if (GameIsRunning()) {
                if (showResult) {
                    MessageBox.Show(this, "أغلق Counter-Strike أولًا ثم حدّث القائمة.", "Elderio");
                }
                return;
            }
            menuUpdating = true;
            try {
                // Always reads the first page with an empty search and Boost-only on, whatever the
                // grid's filters show.
                Catalogue catalogue = await Feed.Read(http, 1, "", true);
                // Checked again after the await because the window may have closed or the game may
                // have started during the fetch.
                if (IsDisposed || GameIsRunning()) { return; }
                NetworkMenu.Install(gameDirectory, catalogue.servers);
                if (showResult) {
                    MessageBox.Show(this, "تم ربط قائمة اللعبة بسيرفرات Elderio، مع أولوية Boost. افتح اللعبة لترى أزرار الاتصال. تُحدّث القائمة عند فتح المشغّل أو الضغط على ربط القائمة. يمكنك استعادة قائمتك السابقة من الزر المجاور.", "Elderio");
                }
            } catch (Exception error) when (error is IOException || error is UnauthorizedAccessException ||
                error is HttpRequestException || error is TaskCanceledException || error is ArgumentException ||
                error is InvalidOperationException || error is InvalidDataException) {
                if (showResult) {
                    MessageBox.Show(this, "تعذّر تحديث قائمة اللعبة. تحقّق من الاتصال وصلاحيات مجلد اللعبة. إذا عدّلت القائمة بنفسك فسيحافظ Elderio عليها.",
                        "Elderio");
                }
            }
            finally {
                menuUpdating = false;
            }
        }

        private static bool GameIsRunning() {
            // The Process objects are disposed in the finally block after the count has been read.
            Process[] processes = Process.GetProcessesByName("hl");
            try { return processes.Length > 0; }
            finally {
                foreach (Process process in processes) { process.Dispose(); }
            }
        }

        private void RestoreMenu() {
            if (menuUpdating) { return; }
            try {
                if (GameIsRunning()) {
                    MessageBox.Show(this, "أغلق Counter-Strike أولًا.", "Elderio");
                    return;
                }
                string gameDirectory = GameClient.GameDirectory();
                // Checked after the running-game test, so a user with the game open gets that
                // message before any setup is offered.
                if (gameDirectory == null) { PrepareGame(); return; }
                NetworkMenu.Restore(gameDirectory);
                MessageBox.Show(this, "تمت استعادة قائمة اللعبة السابقة.", "Elderio");
            } catch (Exception error) when (error is IOException || error is UnauthorizedAccessException ||
                error is InvalidOperationException || error is InvalidDataException) {
                MessageBox.Show(this, "تعذّرت الاستعادة التلقائية. احتُفظ بالملفات والنسخة الاحتياطية دون استبدال تعديلاتك.",
                    "Elderio");
            }
        }

        private void JoinServer() {
            Server selected = SelectedServer();
            // Nothing happens when no row is selected or the selected server has no address.
            if (selected?.Address == null) { return; }
            try {
                if (GameClient.GameDirectory() == null) { PrepareGame(); return; }
                GameClient.Join(selected.Address);
            } catch (System.ComponentModel.Win32Exception) {
                MessageBox.Show(this, "ثبّت Steam وCounter-Strike 1.6، أو انسخ عنوان السيرفر وافتحه من اللعبة.", "Elderio");
            }
        }

        private void CheckGame() {
            string gameDirectory = GameClient.GameDirectory();
            // Three states: a game directory was found; only the Steam executable was found;
            // neither was found.
            gameStatus.Text = gameDirectory != null ? "Counter-Strike 1.6 جاهزة للعب"
                : GameClient.SteamExecutable() != null ? "Counter-Strike 1.6 تحتاج إلى التثبيت عبر Steam"
                : "يلزم تثبيت Steam وCounter-Strike 1.6";
            // A complete bundled Game folder takes priority over a found game directory when
            // choosing the button label.
            setupGame.Text = GameContent.Complete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Game"))
                ? "مجلد اللعبة" : gameDirectory != null ? "إدارة اللعبة عبر Steam" : "إعداد اللعبة";
        }

        private void PrepareGame() {
            try {
                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Game");
                if (GameContent.Complete(folder)) {
                    // UseShellExecute lets the shell open the folder itself rather than treating
                    // it as a program.
                    Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
                } else {
                    GameClient.Install();
                    // Refreshes the status at once instead of waiting up to ten seconds for the
                    // timer.
                    CheckGame();
                }
            } catch (System.ComponentModel.Win32Exception) {
                MessageBox.Show(this, "افتح Steam لتثبيت Counter-Strike 1.6. يلزم حساب يملك اللعبة.", "Elderio");
            }
        }

        protected override void Dispose(bool disposing) {
            // Only the timer and the HttpClient are released here; the base class disposes the
            // child controls.
            if (disposing) { readiness.Dispose(); http.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
