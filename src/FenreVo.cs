/*
 * A Windows launcher that installs itself, keeps its own executable current, and then shows a
 * borderless window while an updater brings the game files up to date. On first run, a dialog
 * copies the running exe into a chosen folder, writes a marker file, optionally adds a desktop
 * shortcut, starts the copy and exits. On later runs, the exe's SHA-256 is compared with a hash on
 * the server, and the exe is swapped and restarted when they differ. Only then is a named mutex
 * taken, so a second instance exits. The window draws everything over a scaled background image.
 * Update progress and a 30-second server-status poll arrive from background threads through
 * BeginInvoke, and the play area works only once the update has finished.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace FenreVo
{
    static class Programa
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The install check is made against the folder that holds the running exe, not against
            // the current working directory.
            string pasta = Path.GetDirectoryName(Application.ExecutablePath);
            // True only when neither Hero.exe nor the marker file is in that folder. The installer
            // starts its own copy in the target folder, so this process just returns.
            if (Instalador.Precisa(pasta))
            {
                Instalador.Rodar();
                return;
            }
            // Set before any HTTPS request, including the self-update check that follows.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Auto-atualizacao do proprio launcher (compara com launcher/versao.txt no site):
            if (AutoAtualizar.Tentar()) return;
            // The mutex name is system-wide. When another instance already owns it, criado is
            // false and this process exits without showing a window.
            bool criado;
            using (var mutex = new Mutex(true, "FenreVoRemasteredLauncher", out criado))
            {
                if (!criado) return;
                // Allows up to four simultaneous connections per host for the download requests
                // made by this process.
                ServicePointManager.DefaultConnectionLimit = 4;
                Application.Run(new Janela());
            }
        }
    }

    static class AutoAtualizar
    {
        /// <summary>
        /// Every server request uses an 8-second timeout for the response and 30 seconds for each
        /// read or write. It also carries a Basic Authorization header: the Base64 of the UTF-8
        /// bytes of user, colon and password, all taken from Cfg.
        /// </summary>
        private static HttpWebRequest Pedido(string url)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.Timeout = 8000;
            r.ReadWriteTimeout = 30000;
            r.UserAgent = "FenreVoLauncher/1.0";
            r.Headers[HttpRequestHeader.Authorization] = "Basic " +
                Convert.ToBase64String(Encoding.UTF8.GetBytes(Cfg.Usuario + ":" + Cfg.Senha));
            return r;
        }

        /// <summary>
        /// Returns the hash as 64 lowercase hex characters. BitConverter yields "AB-CD-..." and the
        /// dashes are stripped, giving "abcd...", the same form as the trimmed, lowercased server
        /// text it is compared with.
        /// </summary>
        private static string Sha(string arq)
        {
            using (var fs = File.OpenRead(arq))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        /// True se o launcher foi substituido (e o novo iniciou).
        public static bool Tentar()
        {
            string exe = Application.ExecutablePath;
            string antigo = exe + ".antigo", novo = exe + ".novo";
            // The ".antigo" file is the exe renamed away during an earlier swap. Failure to delete
            // it is ignored, and deletion is tried again on the next start.
            try { if (File.Exists(antigo)) File.Delete(antigo); } catch { }
            try
            {
                string shaRemoto;
                using (var resp = Pedido(Cfg.Url + "launcher/versao.txt").GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream()))
                    shaRemoto = sr.ReadToEnd().Trim().ToLowerInvariant();
                // A response that is not exactly 64 characters, such as an error page, counts as
                // no update. An equal hash means this exe is already current.
                if (shaRemoto.Length != 64 || shaRemoto == Sha(exe)) return false;

                using (var resp = Pedido(Cfg.Url + "launcher/FenreVo.exe").GetResponse())
                using (var s = resp.GetResponseStream())
                using (var fs = File.Create(novo))
                    s.CopyTo(fs);
                // The downloaded file must hash to the value just fetched. On a mismatch it is
                // discarded and the current exe keeps running.
                if (Sha(novo) != shaRemoto) { File.Delete(novo); return false; }

                // The running exe is renamed aside first so that its path is free for the new
                // file. If moving the new file in fails, the old file is moved back so the exe
                // path still exists.
                File.Move(exe, antigo);
                try { File.Move(novo, exe); }
                catch { File.Move(antigo, exe); return false; }
                // Returning true makes Main exit before it creates the mutex, so the freshly
                // started exe can take it.
                Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false });
                return true;
            }
            catch
            {
                // Any network or file error leaves the current exe in place and removes a partial
                // ".novo" download.
                try { if (File.Exists(novo)) File.Delete(novo); } catch { }
                return false;
            }
        }
    }

    static class Instalador
    {
        /// <summary>
        /// Written into the install folder by the dialog's Install handler. Its presence alone
        /// stops Precisa from asking for an install again, even before Hero.exe has been
        /// downloaded.
        /// </summary>
        public const string Marca = ".hp_instalacao";

        public static bool Precisa(string pasta)
        {
            return !File.Exists(Path.Combine(pasta, "Hero.exe")) &&
                   !File.Exists(Path.Combine(pasta, Marca));
        }

        /// <summary>
        /// Runs a modal dialog. Closing it by Cancel or by the window's close box makes Rodar
        /// return with nothing installed, and Main then exits.
        /// </summary>
        public static void Rodar()
        {
            // The suggestion is FenreVo on the system drive's root, with C:\ if no root is found.
            string sugerir = Path.Combine((Environment.SystemDirectory != "" ? Path.GetPathRoot(Environment.SystemDirectory) : null) ?? "C:\\", "FenreVo");
            using (Form f = new Form
            {
                Text = "Instalar o FenreVo Remastered",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false,
                StartPosition = FormStartPosition.CenterScreen,
                ClientSize = new Size(520, 200),
                BackColor = Color.FromArgb(24, 20, 22),
                ForeColor = Color.Gainsboro
            })
            {
                // A failed icon extraction is ignored, and the dialog keeps the default icon.
                try { f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
                Label l1 = new Label
                {
                    Text = "Escolha a pasta onde o jogo vai ficar. O launcher se copia para la e baixa o jogo completo\n" +
                           "(cerca de 15 GB; a primeira vez demora). Depois, abra sempre pelo atalho \"FenreVo\" da area de trabalho.",
                    Location = new Point(16, 14), Size = new Size(490, 48)
                };
                TextBox caixa = new TextBox { Text = sugerir, Location = new Point(16, 72), Size = new Size(390, 24) };
                Button procurar = new Button { Text = "Procurar...", Location = new Point(414, 70), Size = new Size(90, 28), FlatStyle = FlatStyle.Flat };
                CheckBox atalho = new CheckBox { Text = "Criar atalho na area de trabalho", Checked = true, Location = new Point(16, 108), AutoSize = true };
                Button instalar = new Button { Text = "Instalar", Location = new Point(300, 150), Size = new Size(100, 32), FlatStyle = FlatStyle.Flat };
                Button cancelar = new Button { Text = "Cancelar", Location = new Point(404, 150), Size = new Size(100, 32), FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };

                procurar.Click += delegate
                {
                    using (FolderBrowserDialog d = new FolderBrowserDialog())
                    {
                        d.Description = "Pasta do jogo (uma pasta \"FenreVo\" sera criada dentro dela)";
                        d.ShowNewFolderButton = true;
                        // A FenreVo subfolder is appended to the chosen folder, as the dialog
                        // description says.
                        if (d.ShowDialog(f) == DialogResult.OK) caixa.Text = Path.Combine(d.SelectedPath, "FenreVo");
                    }
                };
                // Each check throws an Exception carrying the user-facing message. The catch shows
                // that message, and the dialog stays open so another folder can be tried.
                instalar.Click += delegate
                {
                    try
                    {
                        // GetFullPath turns typed text into an absolute path. A relative entry
                        // resolves against the current directory, and the Program Files prefix
                        // checks below then compare absolute paths.
                        string destino = Path.GetFullPath(caixa.Text.Trim());
                        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                        string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                        // On 32-bit Windows ProgramFilesX86 can be empty (under Mono both are), and
                        // every path starts with "", so the empty case is excluded before comparing.
                        if ((pf != "" && destino.StartsWith(pf, StringComparison.OrdinalIgnoreCase)) ||
                            (pf86 != "" && destino.StartsWith(pf86, StringComparison.OrdinalIgnoreCase)))
                            throw new Exception("Escolha uma pasta fora de \"Arquivos de Programas\" (o jogo precisa gravar na propria pasta).");
                        // The folder is created before the free-space check. DriveInfo then reads
                        // the drive of the normalised path.
                        Directory.CreateDirectory(destino);
                        long livre = new DriveInfo(Path.GetPathRoot(destino)).AvailableFreeSpace;
                        // 16 GB here is decimal, 16,000,000,000 bytes. For example, 12,345,678,901
                        // free bytes fails, and the message shows 12,345,678,901 / 1e9 formatted
                        // with one decimal, "12.3" (the separator depends on culture).
                        if (livre < 16L * 1000 * 1000 * 1000)
                            throw new Exception("Espaco livre insuficiente em " + Path.GetPathRoot(destino) + ": " +
                                (livre / 1e9).ToString("0.0") + " GB (precisa de cerca de 16 GB).");
                        string exe = Path.Combine(destino, "FenreVo.exe");
                        // When the dialog is already running from the target exe, the copy is
                        // skipped rather than copying the file onto itself. Otherwise an older
                        // FenreVo.exe there is overwritten.
                        if (!string.Equals(Path.GetFullPath(Application.ExecutablePath), exe, StringComparison.OrdinalIgnoreCase))
                            File.Copy(Application.ExecutablePath, exe, true);
                        // The marker holds an install timestamp. Only its existence matters to
                        // Precisa.
                        File.WriteAllText(Path.Combine(destino, Marca), "instalado em " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "\r\n");
                        if (atalho.Checked) CriarAtalho(exe);
                        // Starts the installed copy in its own folder. Setting DialogResult then
                        // closes the dialog, and this process ends when Rodar returns to Main.
                        Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = destino, UseShellExecute = false });
                        f.DialogResult = DialogResult.OK;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(f, ex.Message, "FenreVo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                };
                f.Controls.AddRange(new Control[] { l1, caixa, procurar, atalho, instalar, cancelar });
                // Enter triggers Install and Escape triggers Cancel.
                f.AcceptButton = instalar;
                f.CancelButton = cancelar;
                f.ShowDialog();
            }
        }

        /// <summary>
        /// Creates FenreVo.lnk on the desktop through the WScript.Shell COM object, using
        /// late-bound reflection calls. The icon is the first one in the exe ("exe,0"). Any failure
        /// is swallowed so the installation still completes without a shortcut.
        /// </summary>
        private static void CriarAtalho(string exe)
        {
            try
            {
                string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "FenreVo.lnk");
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                Type st = sc.GetType();
                st.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { exe });
                st.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(exe) });
                st.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { exe + ",0" });
                st.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { "FenreVo Remastered" });
                st.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
            }
            catch { }
        }
    }

    class Arquivo
    {
        public string p;
        public long t;
        public string h;
        public bool c;
        public string g;
    }

    class Janela : Form
    {
        /// <summary>
        /// LO by AO is the design size of the background art. Every rectangle below is in that
        /// design space and is scaled by E for both hit-testing and painting.
        /// </summary>
        const int LO = 1672, AO = 941;
        private static readonly Rectangle RJogar  = new Rectangle(565, 773, 567, 105);
        private static readonly Rectangle RConfig = new Rectangle(192, 793, 336, 64);
        private static readonly Rectangle RSite   = new Rectangle(1173, 793, 309, 64);
        private static readonly Rectangle RFechar = new Rectangle(1603, 10, 60, 44);
        private static readonly Rectangle RMin    = new Rectangle(1537, 10, 60, 44);
        private static readonly Rectangle RTrilho = new Rectangle(146, 715, 1264, 27);
        private static readonly Rectangle RTexto  = new Rectangle(158, 664, 900, 40);
        private static readonly Rectangle RPorc   = new Rectangle(1420, 706, 104, 44);
        private static readonly Rectangle RStatus = new Rectangle(1285, 46, 200, 62);

        private readonly Image fundo, cheia;
        /// <summary>
        /// Scale from design space to the window. With a width of 1100, S = 1100/1672 ≈ 0.658, and
        /// the client height is (int)(941 × 0.658) = 619.
        /// </summary>
        private readonly float S;
        private readonly Atualizador at;
        private string texto = "Conectando ao servidor de atualizacao...";
        private double prog;
        /// <summary>
        /// pronto means the last update run succeeded, falhou that it threw, and ocupado that a run
        /// is in progress. The first two decide what a click on JOGAR does and how that area is
        /// drawn.
        /// </summary>
        private bool pronto, falhou, ocupado;
        /// <summary>
        /// null means the status is unknown, either not fetched yet or the request failed, and is
        /// drawn in gray as "...". false is drawn as red "Offline".
        /// </summary>
        private bool? online;
        /// <summary>
        /// -1 means the player count is unknown and is shown as "-".
        /// </summary>
        private int jogadores = -1;
        /// <summary>
        /// The design-space rectangle currently under the mouse, compared by value with the R*
        /// constants. null means no button is under it.
        /// </summary>
        private Rectangle? sobre;
        /// <summary>
        /// arrasto is the client-area point where the left button went down. inicio is the window
        /// position at that moment, used later to tell a click from a drag.
        /// </summary>
        private Point arrasto, inicio;
        private readonly System.Windows.Forms.Timer relogio;

        public Janela()
        {
            Text = "FenreVo Remastered";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            DoubleBuffered = true;
            Assembly a = Assembly.GetExecutingAssembly();
            fundo = Image.FromStream(a.GetManifestResourceStream("fundo.jpg"));
            cheia = Image.FromStream(a.GetManifestResourceStream("barra_cheia.png"));
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // The window is 1100 px wide, or the primary screen's working width minus 40 when that
            // is smaller. The height follows the art's aspect ratio.
            int largura = Math.Min(1100, Screen.PrimaryScreen.WorkingArea.Width - 40);
            S = largura / (float)LO;
            ClientSize = new Size(largura, (int)(AO * S));
            at = new Atualizador(Path.GetDirectoryName(Application.ExecutablePath));
            // Progress updates are handed to the UI thread with BeginInvoke, so texto and prog are
            // written there whichever thread raises the event.
            at.Progresso += delegate(string t, double p)
            {
                BeginInvoke((Action)delegate { texto = t; prog = p; Invalidate(); });
            };
            MouseDown += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) { arrasto = e.Location; inicio = Location; } };
            MouseMove += AoMover;
            MouseUp += AoClicar;
            // Status do servidor (online + jogadores conectados), no fundo (sem travar se off):
            relogio = new System.Windows.Forms.Timer();
            relogio.Interval = 30000;
            relogio.Tick += delegate { LerStatus(); };
            relogio.Start();
            // The first status poll, the update run and crash reporting start only once the window
            // is shown. The background threads need an existing window handle for their
            // BeginInvoke calls.
            Shown += delegate { LerStatus(); Atualizar(); new Thread(at.EnviarCrashes) { IsBackground = true }.Start(); };
        }

        /// <summary>
        /// Expects a JSON object with "online" and "jogadores". A failed request, bad JSON or a
        /// missing key sets the status to unknown (null), and the player count stays -1 unless it
        /// was already parsed.
        /// </summary>
        private void LerStatus()
        {
            new Thread(delegate()
            {
                bool? on = false; int j = -1;
                try
                {
                    HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Cfg.StatusUrl);
                    r.Timeout = 6000; r.UserAgent = "FenreVoLauncher/1.0";
                    using (WebResponse resp = r.GetResponse())
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                    {
                        Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
                        on = Convert.ToBoolean(d["online"]);
                        j = Convert.ToInt32(d["jogadores"]);
                    }
                }
                catch { on = null; }
                try
                {
                    // BeginInvoke throws if the window has already been closed. That is ignored,
                    // and the thread ends. Only the status area is repainted.
                    BeginInvoke((Action)delegate
                    {
                        online = on; jogadores = j;
                        Invalidate(E(RStatus));
                    });
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Scales a design-space rectangle by S, truncating each value. For example, RJogar.X = 565
        /// at S ≈ 0.658 becomes (int)371.7 = 371.
        /// </summary>
        private Rectangle E(Rectangle r)
        {
            return new Rectangle((int)(r.X * S), (int)(r.Y * S), (int)(r.Width * S), (int)(r.Height * S));
        }

        private void Atualizar()
        {
            // Stops a second update run from starting while one is active, whether it comes from a
            // JOGAR retry or from the settings dialog.
            if (ocupado) return;
            ocupado = true; pronto = false; falhou = false;
            new Thread(delegate()
            {
                try
                {
                    at.Rodar();
                    BeginInvoke((Action)delegate { pronto = true; texto = "Pronto para jogar!"; prog = 1; Invalidate(); });
                }
                catch (Exception ex)
                {
                    BeginInvoke((Action)delegate { falhou = true; texto = "Erro: " + ex.Message + " (clique em JOGAR para tentar de novo)"; Invalidate(); });
                }
                finally { ocupado = false; }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// While the left button is held, the window moves by the cursor's offset from the press
        /// point. Because the window follows, that offset is the movement since the last event.
        /// Otherwise the hover target is recomputed, and the window is repainted only when it
        /// changes.
        /// </summary>
        private void AoMover(object s, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                Location = new Point(Location.X + e.X - arrasto.X, Location.Y + e.Y - arrasto.Y);
                return;
            }
            Rectangle? novo = null;
            foreach (Rectangle r in new Rectangle[] { RJogar, RConfig, RSite, RFechar, RMin })
                if (E(r).Contains(e.Location)) novo = r;
            if (novo != sobre) { sobre = novo; Cursor = novo.HasValue ? Cursors.Hand : Cursors.Default; Invalidate(); }
        }

        private void AoClicar(object s, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            // A release more than 4 px (horizontal plus vertical) from the press point on the
            // screen (the window follows the mouse while dragged) was a window drag, not a click.
            if (Math.Abs(e.X - arrasto.X + Location.X - inicio.X) + Math.Abs(e.Y - arrasto.Y + Location.Y - inicio.Y) > 4) return;
            // The buttons are tested in order: close, minimise, site, settings, play. The close
            // and minimise areas lie at the top of the art, apart from the others.
            if (E(RFechar).Contains(e.Location)) { Close(); return; }
            if (E(RMin).Contains(e.Location)) { WindowState = FormWindowState.Minimized; return; }
            if (E(RSite).Contains(e.Location)) { try { Process.Start(Cfg.SiteUrl); } catch { } return; }
            if (E(RConfig).Contains(e.Location)) { Configuracoes(); return; }
            if (E(RJogar).Contains(e.Location))
            {
                // After a failed run, JOGAR starts a new update run instead of launching. While
                // downloading, the click does nothing.
                if (falhou) { Atualizar(); return; }
                if (!pronto) return;
                // The window is hidden rather than closed, so the process keeps running after the
                // game starts.
                try { at.AbrirJogo(); texto = "Bom jogo!"; Invalidate(); Hide(); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "FenreVo", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
        }

        /// <summary>
        /// Shows a modal dialog for the HD-texture and ReShade options, with ReShade on by default.
        /// Verify all files calls LimparCache and closes the dialog with OK.
        /// </summary>
        private void Configuracoes()
        {
            using (Form f = new Form())
            {
                f.Text = "Configuracoes"; f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false; f.MinimizeBox = false; f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(360, 205); f.BackColor = Color.FromArgb(24, 20, 22); f.ForeColor = Color.Gainsboro;
                CheckBox hd = new CheckBox { Text = "Texturas em alta resolucao (HD)", Checked = at.LerHD(), Location = new Point(20, 20), AutoSize = true };
                CheckBox rs = new CheckBox { Text = "Efeitos visuais (ReShade: cores e nitidez)", Checked = at.LerOpcao("reshade", true), Location = new Point(20, 50), AutoSize = true };
                Button limpar = new Button { Text = "Verificar todos os arquivos", Location = new Point(20, 95), Size = new Size(320, 32), FlatStyle = FlatStyle.Flat };
                Button ok = new Button { Text = "OK", Location = new Point(240, 155), Size = new Size(100, 32), FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.OK };
                limpar.Click += delegate { at.LimparCache(); f.DialogResult = DialogResult.OK; };
                f.Controls.AddRange(new Control[] { hd, rs, limpar, ok });
                f.AcceptButton = ok;
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    // Compared with the stored values before they are overwritten. Otherwise a
                    // change could not be detected.
                    bool mudou = hd.Checked != at.LerHD() || rs.Checked != at.LerOpcao("reshade", true);
                    at.SalvarOpcao("texturas_hd", hd.Checked);
                    at.SalvarOpcao("reshade", rs.Checked);
                    // A new update run starts when either option differs from its stored value or
                    // the cache was cleared. The new file set then gets downloaded.
                    if (mudou || limpar.DialogResult == DialogResult.OK || at.CacheLimpo) Atualizar();
                }
            }
        }

        /// <summary>
        /// Paints in layers: background, progress fill, message and percentage, server status, then
        /// the dimming or highlight over the buttons. Later layers draw over earlier ones.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.DrawImage(fundo, 0, 0, ClientSize.Width, ClientSize.Height);

            Rectangle tr = E(RTrilho);
            // prog is clamped to 0..1 before scaling. At S ≈ 0.658 the track is 831 px wide, so
            // prog 0.5 fills 415 px. The full fill image is stretched to that width, and widths of
            // 2 px or less are skipped.
            int largura = (int)(tr.Width * Math.Max(0, Math.Min(1, prog)));
            if (largura > 2)
                g.DrawImage(cheia, new Rectangle(tr.X, tr.Y, largura, tr.Height), new Rectangle(0, 0, cheia.Width, cheia.Height), GraphicsUnit.Pixel);

            // Font sizes are in pixels and scale with the window. At S ≈ 0.658 the message font is
            // 14 × 0.658 × 1.55 ≈ 14.3 px.
            using (Font fMsg = new Font("Georgia", 14f * S * 1.55f, FontStyle.Regular, GraphicsUnit.Pixel))
            using (Font fPorc = new Font("Georgia", 16f * S * 1.55f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (Brush brTx = new SolidBrush(Color.FromArgb(235, 230, 220)))
            using (Brush brPorc = new SolidBrush(Color.FromArgb(240, 214, 150)))
            {
                g.DrawString(texto, fMsg, brTx, E(RTexto),
                    new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap });
                // The percentage is rounded, so prog 0.456 is shown as "46%".
                g.DrawString(((int)Math.Round(prog * 100)) + "%", fPorc, brPorc, E(RPorc),
                    new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });

                // Servidor: online/offline + jogadores conectados (canto do cabecalho):
                Rectangle rs = E(RStatus);
                // Green for online, red for offline and gray for unknown. The same colour fills
                // the dot and the status word.
                Color cor = (online == true) ? Color.FromArgb(70, 230, 90) :
                            (online == false) ? Color.FromArgb(230, 70, 60) : Color.Gray;
                int dot = (int)(16 * S);
                using (Brush br = new SolidBrush(cor)) g.FillEllipse(br, rs.X + (int)(4 * S), rs.Y + (int)(10 * S), dot, dot);
                string stTx = (online == true) ? "Online" : (online == false) ? "Offline" : "...";
                using (Brush br = new SolidBrush(cor))
                {
                    float x2 = rs.X + 34 * S;
                    g.DrawString("Servidor: ", fPorc, brTx, x2, rs.Y + 4 * S);
                    g.DrawString(stTx, fPorc, br, x2 + g.MeasureString("Servidor: ", fPorc).Width, rs.Y + 4 * S);
                }
                // The count uses Brazilian grouping, so 1234 is shown as "1.234".
                g.DrawString("Jogadores: " + (jogadores >= 0 ? jogadores.ToString("N0", new System.Globalization.CultureInfo("pt-BR")) : "-"),
                    fMsg, brTx, rs.X + 34 * S, rs.Y + 34 * S);
            }

            // JOGAR fica escurecido enquanto baixa; o botao sob o mouse e realcado (JOGAR so quando disponivel):
            if (!pronto && !falhou)
            {
                // A translucent black layer dims JOGAR while neither a success nor a failure has
                // been recorded.
                using (Brush sc = new SolidBrush(Color.FromArgb(120, 0, 0, 0))) g.FillRectangle(sc, E(RJogar));
            }
            // The hover highlight applies to every button except JOGAR, which is lit only once it
            // can be clicked (ready, or failed and able to retry).
            if (sobre.HasValue && (sobre.Value != RJogar || pronto || falhou))
            {
                using (Brush hi = new SolidBrush(Color.FromArgb(35, 255, 230, 180))) g.FillRectangle(hi, E(sobre.Value));
            }
        }
    }
}
