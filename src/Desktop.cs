/*
 * Runs a rental session through a local helper process. Start launches the bundled node.exe
 * connector, reads the loopback URL it prints as its first output line, and checks that its state
 * route reports phase "login". Button clicks run SubmitToken, ConnectSelected or Disconnect
 * through Action, which lets only one run at a time and then calls RefreshState. A one-second
 * timer also calls UpdateTime and RefreshState, which maps the connector's phase onto the visible
 * panels, texts and countdown. Side buttons check SHA-256 sums before launching bundled installers
 * and tools, closing waits for the connector to exit, and Main allows one instance per session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// All handlers run on the UI thread but await HTTP calls, so the busy, reading, starting and
/// closing flags keep async work from overlapping: for example, a timer tick during a click skips
/// its refresh instead of racing it.
/// </summary>
class Desktop : Form {
 /// <summary>
 /// This path is never written here: SaveLogin only deletes it, so AccessFile, handled by
 /// RememberedAccess, is the only place a token is remembered.
 /// </summary>
 static readonly string LoginFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxraVik", "remembered-login.txt");
 static readonly string AccessFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxraVik", "remembered-token.dat");
 static readonly Color Ink = Color.FromArgb(226, 236, 247);
 static readonly Color Back = Color.FromArgb(8, 21, 34);
 readonly JavaScriptSerializer json = new JavaScriptSerializer();
 /// <summary>
 /// Proxies are bypassed so calls reach the loopback connector directly. The 35-second timeout
 /// applies to every Api call, and the TaskCanceledException it raises is reported by Action as the
 /// connector being unavailable.
 /// </summary>
 readonly HttpClient http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(35) };
 readonly TextBox password = new TextBox();
 readonly CheckBox rememberLogin = new TokenCheckBox();
 readonly ComboBox boxes = new ComboBox();
 readonly Label state = new Label(), time = new Label(), message = new Label(), vhHint = new Label();
 readonly GlowButton login = new GlowButton(), connect = new GlowButton(), stop = new GlowButton(), vh = new GlowButton();
 readonly Panel credentials = new Panel(), selection = new Panel();
 readonly Label headline = new Label();
 readonly System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer();
 /// <summary>
 /// The connector process, owned by this form. Start replaces it and OnClose shuts it down.
 /// </summary>
 Process host;
 /// <summary>
 /// url is the connector's base address ending in a slash, set only after Start's checks pass and
 /// reset to null on failure. phase holds the last phase RefreshState read.
 /// </summary>
 string url, phase = "login";
 bool busy, reading, closing, finished, starting, connectorReady;
 /// <summary>
 /// Expiry as Unix time in milliseconds. 0 means no countdown, and RefreshState forces 0 on the
 /// login screen.
 /// </summary>
 long expires;
 [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
 static extern int DwmSetWindowAttribute(IntPtr handle, int attribute, ref int value, int size);
 [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
 static extern IntPtr SendMessage(IntPtr handle, int message, IntPtr wParam, string lParam);
 [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool ShowWindowAsync(IntPtr window, int command);
 [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr window);
 /// <summary>
 /// The DWM attribute can only be set once a native handle exists. Failures are swallowed so the
 /// window still opens where the call is unavailable.
 /// </summary>
 protected override void OnHandleCreated(EventArgs e) {
  base.OnHandleCreated(e);
  try { int on = 1; DwmSetWindowAttribute(Handle, 20, ref on, 4); } catch {}
 }

 /// <summary>
 /// Controls are placed at fixed coordinates for a 900x730 client area, then the whole layout is
 /// shrunk at the end if the screen is shorter.
 /// </summary>
 public Desktop() {
  Text = "MiveRex Box"; ClientSize = new Size(900, 730); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen; Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
  AutoScaleMode = AutoScaleMode.None; BackColor = VisualTheme.Background; ForeColor = Ink; Font = new Font("Segoe UI", 11.0f); DoubleBuffered = true;
  Controls.Add(new BrandHeader { Bounds = new Rectangle(0, 0, 300, 730) });
  headline.SetBounds(340, 42, 520, 50); headline.Font = new Font("Segoe UI Semibold", 28.0f, FontStyle.Bold); headline.Text = "Conecte sua box"; headline.TextAlign = ContentAlignment.MiddleCenter; Controls.Add(headline);
  state.SetBounds(340, 92, 520, 34); state.Text = "Preparando o aplicativo…"; state.ForeColor = VisualTheme.Muted; state.Font = new Font("Segoe UI", 13.0f); state.TextAlign = ContentAlignment.MiddleCenter; Controls.Add(state);
  credentials.SetBounds(340, 154, 520, 205); Controls.Add(credentials);
  AddLabel(credentials, "Token de acesso", 0, 0);
  TokenPanel passwordPanel = new TokenPanel { Bounds = new Rectangle(0, 32, 520, 58) }; credentials.Controls.Add(passwordPanel);
  password.SetBounds(16, 17, 375, 28); password.BorderStyle = BorderStyle.None; password.BackColor = passwordPanel.BackColor; password.ForeColor = Ink; password.Font = new Font("Segoe UI", 13.0f); password.MaxLength = 64; password.UseSystemPasswordChar = true;
  passwordPanel.Controls.Add(password);
  // SendMessage needs the edit control's native handle, so the hint string is sent from
  // HandleCreated rather than right away.
  password.HandleCreated += (s, e) => SendMessage(password.Handle, 0x1501, IntPtr.Zero, "Cole seu token aqui");
  GlowButton paste = new GlowButton(); SetupButton(paste, "COLAR", 398, 6, 114, passwordPanel); paste.Height = 46; paste.Click += (s, e) => { try { password.Text = (Clipboard.GetText() ?? "").Trim(); } catch { message.Text = "Não foi possível colar. Copie o token novamente."; } };
  rememberLogin.Text = "Lembrar token neste computador"; rememberLogin.SetBounds(0, 103, 520, 31); rememberLogin.Font = new Font("Segoe UI", 12.0f); credentials.Controls.Add(rememberLogin);
  // Login stays disabled until Start finishes, whether it succeeds or fails. As AcceptButton, it
  // also fires on Enter.
  SetupButton(login, "CONECTAR BOX", 0, 151, 520, credentials); login.Height = 54; login.Font = new Font("Segoe UI Semibold", 14.0f, FontStyle.Bold); login.Primary = true; login.Enabled = false; AcceptButton = login;
  // Loading runs before the CheckedChanged handler below is attached, so ticking the box while
  // restoring a token does not trigger that handler's clearing logic.
  LoadRememberedAccess();
  // Unticking clears the field and calls SaveLogin, which deletes the stored token because the box
  // is now unticked.
  rememberLogin.CheckedChanged += (s, e) => { if (!rememberLogin.Checked) { password.Clear(); SaveLogin(null, null); } };
  // The selection panel shares its bounds with credentials. RefreshState shows at most one of them
  // at a time.
  selection.SetBounds(340, 154, 520, 180); selection.Visible = false; Controls.Add(selection);
  AddLabel(selection, "Box disponível", 0, 0); boxes.SetBounds(0, 36, 520, 38); boxes.DropDownStyle = ComboBoxStyle.DropDownList; boxes.BackColor = Color.FromArgb(17,34,53); boxes.ForeColor = Ink; selection.Controls.Add(boxes);
  SetupButton(connect, "CONECTAR BOX", 0, 104, 520, selection); connect.Height = 58; connect.Primary = true;
  time.SetBounds(340, 150, 520, 80); time.Font = new Font("Segoe UI", 42.0f, FontStyle.Bold); time.TextAlign = ContentAlignment.MiddleCenter; time.Visible = false; Controls.Add(time);
  SetupButton(stop, "Desconectar e sair", 435, 255, 330, this); stop.Visible = false;
  message.SetBounds(340, 374, 520, 36); message.TextAlign = ContentAlignment.MiddleCenter; message.ForeColor = VisualTheme.Muted; message.Font = new Font("Segoe UI", 10.0f); Controls.Add(message);
  vhHint.SetBounds(340, 410, 520, 35); vhHint.TextAlign = ContentAlignment.MiddleCenter; vhHint.ForeColor = VisualTheme.Muted; vhHint.Font = new Font("Segoe UI", 9.0f); vhHint.Text = "VirtualHere será iniciado automaticamente. Aceite a solicitação do Windows na primeira utilização."; Controls.Add(vhHint);
  Panel divider = new Panel { Bounds = new Rectangle(340, 458, 520, 1), BackColor = Color.FromArgb(54, 83, 113) }; Controls.Add(divider);
  Controls.Add(VisualTheme.Label("FERRAMENTAS RÁPIDAS", 340, 440, 520, 28, 9.0f, VisualTheme.Muted));
  SetupButton(vh, "ABRIR VIRTUALHERE", 340, 478, 520, this); vh.Height = 48; vh.Font = new Font("Segoe UI Semibold", 11.0f, FontStyle.Bold);
  GlowButton octoDriver = new GlowButton(); SetupButton(octoDriver, "Driver Octoplus", 340, 540, 166, this); octoDriver.Font = new Font("Segoe UI", 10.0f); octoDriver.Click += (s, e) => InstallDriver(false);
  GlowButton sigmaDriver = new GlowButton(); SetupButton(sigmaDriver, "Driver Sigma", 517, 540, 166, this); sigmaDriver.Font = new Font("Segoe UI", 10.0f); sigmaDriver.Click += (s, e) => InstallDriver(true);
  GlowButton umt = new GlowButton(); SetupButton(umt, "UMT Manager", 694, 540, 166, this); umt.Font = new Font("Segoe UI", 10.0f); umt.Click += (s, e) => OpenUmt();
  GlowButton support = new GlowButton { Green = true }; SetupButton(support, "WhatsApp  ·  +55 00 90000-0000", 415, 620, 370, this); support.Height = 46; support.Font = new Font("Segoe UI", 13.0f, FontStyle.Bold);
  support.Image = SupportIcon();
  support.Click += (s, e) => { try { Process.Start(new ProcessStartInfo("https://wa.me/5500900000000") { UseShellExecute = true }); } catch { MessageBox.Show(this, "WhatsApp: +55 00 90000-0000", "Suporte MiveRex"); } };
  Controls.Add(VisualTheme.Label("Precisa de ajuda? Atendimento MiveRex.", 340, 588, 520, 26, 9.0f, VisualTheme.Muted));
  Panel footerDivider = new Panel { Bounds = new Rectangle(340, 701, 520, 1), BackColor = Color.FromArgb(40, 68, 91) }; Controls.Add(footerDivider);
  Controls.Add(VisualTheme.Label("MIVEREX  ·  v1.1.2", 340, 675, 520, 24, 8.0f, Color.FromArgb(116, 147, 180)));
  // Until the connector is ready, this button retries Start instead of submitting the token, so
  // the same button recovers from a failed launch.
  login.Click += async (s, e) => { if (!connectorReady) await Start(); else await Action(SubmitToken); };
  connect.Click += async (s, e) => await Action(ConnectSelected);
  stop.Click += async (s, e) => await Action(Disconnect);
  vh.Click += (s, e) => OpenVirtualHere();
  // The scale fits the 730-pixel height into the working area minus 60, but never enlarges. A
  // 700-pixel area gives 640/730 ≈ 0.877, while a 900-pixel area gives 1.0 and no scaling.
  float scale = Math.Min(1.0f, (Screen.PrimaryScreen.WorkingArea.Height - 60) / 730.0f);
  if (scale < 1.0f) {
   // Scale resizes bounds only. Fonts are rebuilt from the saved originals at size times scale,
   // but never below 8 pt: a 28 pt headline at 0.877 becomes about 24.6 pt, while 9 pt text clamps
   // to 8.
   Dictionary<Control, Font> originalFonts = new Dictionary<Control, Font>(); RememberFonts(this, originalFonts);
   Scale(new SizeF(scale, scale));
   foreach (KeyValuePair<Control, Font> entry in originalFonts) entry.Key.Font = new Font(entry.Value.FontFamily, Math.Max(8.0f, entry.Value.Size * scale), entry.Value.Style);
  }
  ClientSize = new Size((int)(900 * scale), (int)(730 * scale));
  // Ticks run only after Start succeeds. The countdown updates every second, but the state poll is
  // skipped while an action, another read or shutdown is in progress.
  poll.Interval = 1000; poll.Tick += async (s, e) => { UpdateTime(); if (!busy && !reading && !closing) await RefreshState(); };
  // Starting on Shown lets the window appear before the connector launch. OnClose intercepts every
  // close request.
  Shown += async (s, e) => await Start(); FormClosing += OnClose;
 }

 /// <summary>
 /// Recurses into containers, so controls inside the credentials and selection panels also keep
 /// their original fonts.
 /// </summary>
 static void RememberFonts(Control parent, Dictionary<Control, Font> fonts) {
  foreach (Control child in parent.Controls) { fonts[child] = child.Font; RememberFonts(child, fonts); }
 }

 /// <summary>
 /// Only a record whose first element is "token" fills the field and ticks the box. Any read error
 /// leaves the field empty.
 /// </summary>
 void LoadRememberedAccess() {
  try {
   string[] saved = RememberedAccess.Load(AccessFile);
   if (saved != null && saved[0] == "token") { password.Text = saved[1]; rememberLogin.Checked = true; }
  } catch { password.Clear(); }
 }
 /// <summary>
 /// The token is stored under its record kind only while the box is ticked and erased otherwise.
 /// Errors are reported and swallowed, so a failed save never aborts SubmitToken.
 /// </summary>
 void SaveLogin(string kind, string token) {
  try {
   if (rememberLogin.Checked) RememberedAccess.Save(AccessFile, kind, token); else RememberedAccess.Forget(AccessFile);
   RememberedAccess.Forget(LoginFile);
  } catch { MessageBox.Show(this, "Não foi possível atualizar o token salvo neste computador.", "MiveRex", MessageBoxButtons.OK, MessageBoxIcon.Information); }
 }

 /// <summary>
 /// The whole file is hashed and must match a fixed digest before it is launched. A mismatch, or an
 /// absent file, sets a message instead of running the file.
 /// </summary>
 void OpenUmt() {
  string umt = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "UMT_Card_Manager_02.exe");
  try {
   if (!File.Exists(umt)) { message.Text = "UMT Card Manager ausente. Abra novamente o aplicativo completo."; return; }
   using (SHA256 sha = SHA256.Create()) using (FileStream source = File.OpenRead(umt)) {
    // BitConverter gives uppercase hex pairs separated by dashes. With the dashes removed, the
    // result can be compared by ordinal equality to the uppercase constant.
    string hash = BitConverter.ToString(sha.ComputeHash(source)).Replace("-", "");
    if (hash != "EFC5BD9AFE113BCCE65790C0E2BB0C664F236149CA331CB84ED2172E53973D6D") { message.Text = "O arquivo UMT foi modificado. Abra novamente o aplicativo completo."; return; }
   }
   Process.Start(new ProcessStartInfo(umt) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(umt) });
   message.Text = "UMT Card Manager aberto. Este utilitário gerencia o cartão UMT.";
  } catch (System.ComponentModel.Win32Exception w) { message.Text = w.NativeErrorCode == 1223 ? "Abertura cancelada pelo usuário." : "O Windows não permitiu abrir o UMT Card Manager. Confira a mensagem de proteção."; }
  catch { message.Text = "Não foi possível verificar ou abrir o UMT Card Manager."; }
 }
 /// <summary>
 /// The flag selects both the installer path and its expected digest. The file is checked the same
 /// way as in OpenUmt, then started with the runas verb to request elevation.
 /// </summary>
 void InstallDriver(bool sigma) {
  string installer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "drivers", sigma ? "SigmaBox Drivers\\1.7.26.0\\setup.exe" : "Instalar-Driver-Alcorlink-SP142139.exe");
  string checksum = sigma ? "1A382B3AE06F849D1454BC51F4ADA6E403F8C87ADB392FDEF9A76012B5B1E9BB" : "D2DC90E4778FA4615F803D580749CEB2C56D874CF7ED0A51E0AE92E6C88E2A1B";
  try {
   if (!File.Exists(installer)) { message.Text = "Instalador ausente. Extraia o pacote completo novamente."; return; }
   using (SHA256 sha = SHA256.Create()) using (FileStream source = File.OpenRead(installer)) {
    string hash = BitConverter.ToString(sha.ComputeHash(source)).Replace("-", "");
    if (hash != checksum) { message.Text = "O instalador foi modificado. Abra novamente o aplicativo completo."; return; }
   }
   Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true, Verb = "runas", WorkingDirectory = Path.GetDirectoryName(installer) });
   message.Text = "Instalador aberto. Siga as instruções para instalar o driver.";
  } catch (System.ComponentModel.Win32Exception w) { message.Text = w.NativeErrorCode == 1223 ? "Instalação cancelada pelo usuário." : "Não foi possível abrir o instalador do driver."; }
  catch { message.Text = "Não foi possível verificar ou abrir o instalador do driver."; }
 }

 /// <summary>
 /// Draws a 28x28 white antialiased glyph for the support button, which then keeps the bitmap.
 /// </summary>
 static Bitmap SupportIcon() {
  Bitmap icon = new Bitmap(28, 28);
  using (Graphics graphics = Graphics.FromImage(icon)) using (Pen pen = new Pen(Color.White, 2.0f)) {
   graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
   graphics.DrawArc(pen, 4, 3, 20, 20, 125, 310);
   graphics.DrawLines(pen, new Point[] { new Point(5, 19), new Point(3, 25), new Point(10, 22) });
   graphics.DrawArc(pen, 9, 7, 11, 12, 90, 100);
   graphics.DrawLine(pen, 9, 9, 12, 10);
   graphics.DrawLine(pen, 16, 18, 18, 15);
  }
  return icon;
 }

 void OpenVirtualHere() { StartVirtualHere(false); }
 /// <summary>
 /// Tries in order: reuse a client already running in this session, then a remembered path, then
 /// executables next to the app. An automatic call stops there with a hint; a manual one asks the
 /// user to pick the file.
 /// </summary>
 void StartVirtualHere(bool automatic) {
  // Each Process object from GetProcessesByName is disposed. Processes in other sessions, or ones
  // that throw (for example on access), are skipped.
  foreach (string name in new[] { "vhui64", "vhui32" }) foreach (Process process in Process.GetProcessesByName(name)) using (process) {
   try { if (process.SessionId == Process.GetCurrentProcess().SessionId && !process.HasExited) {
    // Only a manual open restores and focuses the existing window, so the automatic start after
    // Start never steals focus.
    if (!automatic && process.MainWindowHandle != IntPtr.Zero) { ShowWindowAsync(process.MainWindowHandle, 9); SetForegroundWindow(process.MainWindowHandle); }
    vhHint.Text = "VirtualHere em execução. Mantenha-o aberto; pode minimizar. Se a box não aparecer, fale com o suporte pelo WhatsApp.";
    return;
   } } catch {}
  }
  string virtualHereFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxraVik", "virtualhere-path.txt");
  string path = null;
  // A remembered path is used only if it still passes IsVirtualHere. A read failure falls through
  // to the bundled copies.
  try { if (File.Exists(virtualHereFile)) { string saved = File.ReadAllText(virtualHereFile).Trim(); if (IsVirtualHere(saved)) path = saved; } } catch {}
  if (path == null) foreach (string name in new[] { "vhui64.exe", "vhui32.exe" }) {
   string bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
   if (IsVirtualHere(bundled)) { path = bundled; break; }
  }
  // An automatic call never opens a file dialog. It only updates the hint.
  if (path == null && automatic) { vhHint.Text = "Clique em Abrir VirtualHere antes de entrar. Se a box não aparecer, fale com o suporte pelo WhatsApp."; return; }
  if (path == null) using (OpenFileDialog file = new OpenFileDialog { Title = "Selecione o VirtualHere uma vez", Filter = "VirtualHere Client|vhui64.exe;vhui32.exe", CheckFileExists = true }) {
   if (file.ShowDialog(this) != DialogResult.OK) return;
   if (!IsVirtualHere(file.FileName)) { message.Text = "Selecione vhui64.exe ou vhui32.exe."; return; }
   path = file.FileName;
  }
  try {
   // Automatic launches start minimized. After a successful start the path is remembered; if the
   // start fails, the remembered path is deleted so the next attempt falls back to the other
   // sources.
   Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path), WindowStyle = automatic ? ProcessWindowStyle.Minimized : ProcessWindowStyle.Normal });
   vhHint.Text = "VirtualHere iniciado. Mantenha-o aberto; pode minimizar. Se a box não aparecer, fale com o suporte pelo WhatsApp.";
   try { Directory.CreateDirectory(Path.GetDirectoryName(virtualHereFile)); File.WriteAllText(virtualHereFile, path); } catch { message.Text = "VirtualHere aberto. Não foi possível salvar o caminho neste computador."; }
  } catch { vhHint.Text = "Não foi possível abrir o VirtualHere. Clique em Abrir VirtualHere ou fale com o suporte pelo WhatsApp."; message.Text = vhHint.Text; try { File.Delete(virtualHereFile); } catch {} }
 }
 /// <summary>
 /// Accepts only a rooted, existing path whose file name is vhui64.exe or vhui32.exe, ignoring
 /// case. A bare "vhui64.exe" is rejected because it is not rooted.
 /// </summary>
 static bool IsVirtualHere(string path) { return Path.IsPathRooted(path) && File.Exists(path) && (string.Equals(Path.GetFileName(path), "vhui64.exe", StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetFileName(path), "vhui32.exe", StringComparison.OrdinalIgnoreCase)); }
 Label LabelAt(string text, int x, int y, int w, int h) { Label l = new Label { Text = text }; l.SetBounds(x,y,w,h); Controls.Add(l); return l; }
 void AddLabel(Control parent, string text, int x, int y) { Label l = new Label { Text = text }; l.SetBounds(x, y, 245, 25); parent.Controls.Add(l); }
 /// <summary>
 /// Every button gets height 44. Callers that need another height set it after this call.
 /// </summary>
 void SetupButton(Button b, string text, int x, int y, int width, Control parent) { b.Text = text; b.SetBounds(x, y, width, 44); b.BackColor = Color.FromArgb(20, 115, 210); b.ForeColor = Color.White; b.FlatStyle = FlatStyle.Flat; parent.Controls.Add(b); }

 /// <summary>
 /// The starting flag makes repeat clicks no-ops. connectorReady is cleared first, so the login
 /// button keeps routing to Start until this attempt succeeds.
 /// </summary>
 async Task Start() {
  if (starting || closing) return; starting = true; connectorReady = false;
  login.Enabled = false; login.Text = "CONECTAR BOX"; state.Text = "Iniciando o conector local…"; message.Text = "Aguarde alguns segundos. Não é necessário abrir outros arquivos.";
  try {
  try {
   // A previous connector is closed and killed before launching another, so a retry never leaves
   // two running.
   if (host != null) {
    try { host.StandardInput.Close(); if (!host.HasExited) host.Kill(); } catch {}
    host.Dispose();
    host = null;
   }
   string folder = AppDomain.CurrentDomain.BaseDirectory;
   // If any of the four required files is absent, the code throws into the catch below and shows
   // the failure message.
   foreach (string item in new[] { "node.exe", "desktop-host.cjs", "client-app.cjs", "cliente-publico.json" }) if (!File.Exists(Path.Combine(folder, item))) throw new FileNotFoundException();
   host = new Process();
   host.StartInfo = new ProcessStartInfo(Path.Combine(folder, "node.exe"), "\"" + Path.Combine(folder, "desktop-host.cjs") + "\"") { WorkingDirectory = folder, UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
   // The redirected error stream is read and discarded by an empty handler once BeginErrorReadLine
   // starts.
   host.ErrorDataReceived += (sender, args) => { };
   if (!host.Start()) throw new InvalidOperationException(); host.BeginErrorReadLine();
   // The first standard-output line is awaited for up to 12 seconds. If the delay wins, a timeout
   // is thrown.
   Task<string> line = host.StandardOutput.ReadLineAsync();
   if (await Task.WhenAny(line, Task.Delay(12000)) != line) throw new TimeoutException();
   string ready = await line;
   Uri readyUrl;
   if (!Uri.TryCreate(ready, UriKind.Absolute, out readyUrl) || readyUrl.Host != "127.0.0.1" || readyUrl.Scheme != "http") throw new InvalidOperationException();
   url = readyUrl.AbsoluteUri;
   // This separate 8-second limit bounds the readiness check more tightly than the client's
   // 35-second timeout.
   using (CancellationTokenSource check = new CancellationTokenSource(8000))
   using (HttpResponseMessage response = await http.GetAsync(url + "state", check.Token)) {
    if (!response.IsSuccessStatusCode) throw new InvalidOperationException();
    Dictionary<string, object> item = json.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
    // A freshly started connector must report phase "login". Any other answer counts as a failed
    // start.
    if (!item.ContainsKey("phase") || Value(item, "phase") != "login") throw new InvalidOperationException();
   }
   connectorReady = true;
   // connectorReady is set before the first refresh so later login clicks submit the token.
   // Polling begins only here.
   await RefreshState(); login.Text = "CONECTAR BOX"; login.Enabled = true; poll.Start();
   // BeginInvoke runs the automatic client launch after this handler finishes.
   BeginInvoke(new System.Action(() => StartVirtualHere(true)));
  } catch {
   // On failure the state is reset and login is re-enabled. Because connectorReady stays false,
   // the next click retries Start.
   url = null; connectorReady = false; poll.Stop();
   if (host != null) { try { host.StandardInput.Close(); if (!host.HasExited) host.Kill(); } catch {} }
   state.Text = "Conector não iniciou"; message.Text = "Clique em CONECTAR BOX. Se continuar, reinstale o MiveRex Box e consulte o suporte."; login.Text = "CONECTAR BOX"; login.Enabled = true;
  }
  } finally { starting = false; }
 }

 /// <summary>
 /// The token must be exactly 64 lowercase hex characters, so an uppercase token is refused with a
 /// message shown by Action. After a successful login the token is saved and the field cleared. If
 /// exactly one box is unreserved it is connected at once; otherwise the refresh after Action shows
 /// the list.
 /// </summary>
 async Task SubmitToken() {
  string token = password.Text.Trim();
  if (!Regex.IsMatch(token, "\\A[a-f0-9]{64}\\z")) throw new Exception("Cole o token completo recebido no seu pedido.");
  await Api("login", new { token = token });
  SaveLogin("token", token);
  password.Clear();
  Dictionary<string, object> snapshot = await Api("state");
  List<string> free = new List<string>();
  foreach (Dictionary<string, object> b in (System.Collections.IEnumerable)snapshot["boxes"]) if (Value(b, "status") == "unreserved") free.Add(Value(b, "id"));
  if (free.Count == 1) await Api("connect", new { id = free[0] });
 }
 async Task ConnectSelected() {
  BoxChoice box = boxes.SelectedItem as BoxChoice;
  if (box == null) throw new Exception("Selecione uma box disponível.");
  await Api("connect", new { id = box.Id });
 }
 /// <summary>
 /// An empty anonymous object serializes to "{}", which makes Api send a POST rather than a GET.
 /// </summary>
 async Task Disconnect() { await Api("stop", new { }); }

 /// <summary>
 /// Sends a GET when data is null and a JSON POST otherwise. The body is parsed before the status
 /// is checked, so a refusal throws with the connector's "error" text, or a generic refusal when
 /// that key is absent.
 /// </summary>
 async Task<Dictionary<string, object>> Api(string route, object data = null) {
  using (StringContent body = data == null ? null : new StringContent(json.Serialize(data), Encoding.UTF8)) {
   if (body != null) body.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
   using (HttpResponseMessage response = data == null ? await http.GetAsync(url + route) : await http.PostAsync(url + route, body)) {
    Dictionary<string, object> result = json.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
    if (!response.IsSuccessStatusCode) throw new Exception(result.ContainsKey("error") ? Convert.ToString(result["error"]) : "Operação recusada.");
    return result;
   }
  }
 }
 /// <summary>
 /// Clicks made while an action runs or the form is closing are ignored. Connector or timeout
 /// failures become a generic message; other exceptions show their own text. Afterwards, connect is
 /// enabled only if the list has items.
 /// </summary>
 async Task Action(Func<Task> action) {
  if (busy || closing) return; busy = true; login.Enabled = connect.Enabled = stop.Enabled = false; message.Text = "Aguarde…";
  try { await action(); await RefreshState(); }
  catch (Exception error) { message.Text = error is HttpRequestException || error is TaskCanceledException ? "Conector indisponível. Confira a conexão e tente novamente." : error.Message; }
  finally { busy = false; login.Enabled = stop.Enabled = true; connect.Enabled = boxes.Items.Count > 0; }
 }
 /// <summary>
 /// An absent key gives "", and Convert.ToString turns a null value into "" too, so callers compare
 /// against "" rather than null.
 /// </summary>
 string Value(Dictionary<string, object> s, string key) { return s.ContainsKey(key) ? Convert.ToString(s[key]) : ""; }
 /// <summary>
 /// The closing check after the await stops a late answer from touching controls during shutdown.
 /// Phase "ended" is shown like "login".
 /// </summary>
 async Task RefreshState() {
  if (reading) return; reading = true;
  try {
   Dictionary<string, object> snapshot = await Api("state");
   if (closing) return;
   string oldPhase = phase; phase = Value(snapshot, "phase");
   bool loginScreen = phase == "login" || phase == "ended";
   headline.Text = loginScreen ? "Conecte sua box" : phase == "connected" ? "Box conectada" : phase == "connecting" ? "Conectando…" : "Escolha sua box";
   // Returning to the login screen from another phase reloads the remembered token, since
   // SubmitToken cleared the field.
   if (loginScreen && oldPhase != "login" && oldPhase != "ended" && rememberLogin.Checked) LoadRememberedAccess();
   vhHint.Visible = loginScreen;
   time.Visible = phase == "connected" || phase == "connecting";
   credentials.Visible = loginScreen; selection.Visible = phase == "ready"; stop.Visible = !loginScreen;
   state.Text = phase == "connected" ? "Conectada · " + Value(snapshot, "name") : phase == "connecting" ? "Conectando · " + Value(snapshot, "name") : loginScreen ? "Token vinculado ao primeiro PC e usuário do Windows." : "Escolha uma box";
   // TryParse leaves 0 when expiresAt is absent or not a number, which blanks the countdown.
   long.TryParse(Value(snapshot, "expiresAt"), out expires);
   if (loginScreen) expires = 0;
   UpdateTime();
   // Message priority: error, then warning, then stage (only while connecting), then a default
   // text for the current screen.
   message.Text = Value(snapshot, "error");
   if (message.Text == "") message.Text = Value(snapshot, "warning");
   if (message.Text == "" && phase == "connecting") message.Text = Value(snapshot, "stage");
   if (message.Text == "") message.Text = loginScreen ? "O tempo começa ao validar o token e continua contando após sair." : "Mantenha este aplicativo e o VirtualHere abertos. Pode minimizar.";
   if (phase == "ready") {
    // The selected box is kept across the list rebuild by matching its Id. If it is gone, the
    // first item is chosen.
    string oldBox = boxes.SelectedItem is BoxChoice ? ((BoxChoice)boxes.SelectedItem).Id : null;
    boxes.Items.Clear();
    foreach (Dictionary<string,object> b in (System.Collections.IEnumerable)snapshot["boxes"]) if (Value(b, "status") == "unreserved") {
     BoxChoice item = new BoxChoice { Id = Value(b, "id"), Name = Value(b, "name") };
     boxes.Items.Add(item); if (item.Id == oldBox) boxes.SelectedItem = item;
    }
    if (boxes.SelectedIndex < 0 && boxes.Items.Count > 0) boxes.SelectedIndex = 0;
    connect.Enabled = boxes.Items.Count > 0;
    if (boxes.Items.Count == 0) message.Text = "Nenhuma box disponível. Fale com nosso suporte pelo botão WhatsApp abaixo.";
   }
  } catch { message.Text = "Não foi possível consultar o conector. O prazo continua sendo controlado pela VPS."; }
  finally { reading = false; }
 }
 /// <summary>
 /// Remaining time is the expiry minus the current Unix time in milliseconds, floored at zero.
 /// Hours come from TotalHours, so they can pass 24: 90,061,000 ms shows as 25:01:01.
 /// </summary>
 void UpdateTime() { if (expires == 0) { time.Text = ""; return; } TimeSpan r = TimeSpan.FromMilliseconds(Math.Max(0, expires - (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds)); time.Text = string.Format("{0:00}:{1:00}:{2:00}", (int)r.TotalHours, r.Minutes, r.Seconds); }
 /// <summary>
 /// The first close request is cancelled and turned into an orderly shutdown. The connector's input
 /// is closed and it gets 18 seconds on a worker thread before being killed. Setting finished lets
 /// the second Close pass through; the form is enabled again first, as Mono ignores Close on a
 /// disabled form.
 /// </summary>
 async void OnClose(object sender, FormClosingEventArgs e) {
  if (finished) return;
  e.Cancel = true;
  if (closing) return;
  // Declining the prompt keeps the form open and leaves closing false, so the user can try again.
  if ((phase == "connected" || phase == "connecting") && MessageBox.Show(this, "Fechar encerra a conexão com a box. Deseja sair?", "MiveRex", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
  closing = true; poll.Stop(); Enabled = false; state.Text = "Encerrando conexão…";
  if (host != null) { try { host.StandardInput.Close(); await Task.Run(() => { if (!host.WaitForExit(18000)) host.Kill(); }); } catch {} }
  finished = true; http.Dispose(); Enabled = true; Close();
 }
 /// <summary>
 /// The named mutex in the Local namespace allows one instance per session. WaitOne(0) does not
 /// block, an abandoned mutex counts as owned, and the mutex is released only if this process owns
 /// it.
 /// </summary>
 [STAThread] static void Main() {
  Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
  using (Mutex single = new Mutex(false, "Local\\IxraVikDesktopSingle")) {
   bool owned = false;
   try { try { owned = single.WaitOne(0); } catch (AbandonedMutexException) { owned = true; } if (!owned) { MessageBox.Show("O MiveRex Box já está aberto. Procure a janela na barra de tarefas.", "MiveRex Box"); return; } Application.Run(new Desktop()); }
   finally { if (owned) single.ReleaseMutex(); }
  }
 }
}
