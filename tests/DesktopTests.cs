/*
 * Each test opens the real window, which starts the connector stand-in from the app folder, and
 * acts through the window's controls as a user would.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DesktopTests {
 const string Token = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
 static readonly string App = AppDomain.CurrentDomain.BaseDirectory;
 static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxraVik");
 static readonly string AccessFile = (string)typeof(Desktop).GetField("AccessFile", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

 public DesktopTests() {
  foreach (string file in new[] { AccessFile, Path.Combine(Data, "virtualhere-path.txt") }) File.Delete(file);
 }

 /// <summary>A started window whose connector has the token paid and these boxes taken by others.</summary>
 static Window PaidWindow(params string[] reserved) {
  Window window = new Window();
  window.WaitUntilStarted();
  window.Service("test/paid", "{\"token\":\"" + Token + "\"}");
  foreach (string id in reserved) window.Service("test/reserve", "{\"id\":\"" + id + "\"}");
  return window;
 }

 static void LogIn(Window window, string token) {
  window.Do(() => window.Field<TextBox>("password").Text = token);
  window.Click("login");
 }

 [Fact]
 public void StartFailsWithoutAConnectorFileAndTheLoginButtonRetries() {
  string hidden = Path.Combine(App, "client-app.cjs");
  File.Move(hidden, hidden + ".hidden");
  try {
   using (Window window = new Window()) {
    window.WaitFor("state", "Conector não iniciou");
    Assert.True(window.On(() => window.Field<Button>("login").Enabled));
    File.Move(hidden + ".hidden", hidden);
    window.Click("login");
    window.WaitUntilStarted();
   }
  } finally { if (File.Exists(hidden + ".hidden")) File.Move(hidden + ".hidden", hidden); }
 }

 [Fact]
 public void ARememberedTokenFillsTheFieldAndUntickingForgetsIt() {
  RememberedAccess.Save(AccessFile, "token", Token);
  using (Window window = new Window()) {
   Assert.Equal(Token, window.Text("password"));
   Assert.True(window.On(() => window.Field<CheckBox>("rememberLogin").Checked));
   window.Do(() => window.Field<CheckBox>("rememberLogin").Checked = false);
   Assert.Equal("", window.Text("password"));
   Assert.False(File.Exists(AccessFile));
  }
 }

 [Fact]
 public void LoginRefusesAMalformedTokenLocallyAndAnUnpaidOneFromTheService() {
  using (Window window = new Window()) {
   window.WaitUntilStarted();
   // Paid upper-case: only the window's own check can stop it.
   window.Service("test/paid", "{\"token\":\"" + Token.ToUpperInvariant() + "\"}");
   Assert.Equal("Cole o token completo recebido no seu pedido.", window.On(() => { LogIn(window, Token.ToUpperInvariant()); return window.Text("message"); }));
   LogIn(window, Token);
   window.WaitFor("message", "Token não encontrado ou pagamento não confirmado.");
   Assert.Equal("Conecte sua box", window.Text("headline"));
  }
 }

 [Fact]
 public void APaidTokenChoosesConnectsCountsDownAndDisconnects() {
  using (Window window = PaidWindow("box-1")) {
   window.Do(() => window.Field<CheckBox>("rememberLogin").Checked = true);
   LogIn(window, Token);
   window.WaitFor("headline", "Escolha sua box");
   ComboBox boxes = window.Field<ComboBox>("boxes");
   Assert.Equal(new[] { "Box 02 · São Paulo", "Box 03 · Rio de Janeiro" }, window.On(() => boxes.Items.Cast<object>().Select(b => b.ToString()).ToArray()));
   window.Do(() => boxes.SelectedIndex = 1);
   window.Click("connect");
   window.WaitFor("headline", "Conectando…");
   window.WaitFor("headline", "Box conectada");
   Assert.Equal("Conectada · Box 03 · Rio de Janeiro", window.Text("state"));
   Assert.Matches(new Regex("^(01:59|02:00):\\d\\d$"), window.Text("time"));
   window.Click("stop");
   window.WaitFor("headline", "Conecte sua box");
   Assert.Equal(Token, window.Text("password"));
  }
 }

 [Fact]
 public void WithOneFreeBoxLoginConnectsItAtOnce() {
  using (Window window = PaidWindow("box-1", "box-3")) {
   LogIn(window, Token);
   window.WaitFor("state", "Conectada · Box 02 · São Paulo");
   window.Click("stop");
   window.WaitFor("headline", "Conecte sua box");
  }
 }

 [Fact]
 public void ClosingTheWindowEndsTheConnector() {
  Process host;
  using (Window window = new Window()) {
   window.WaitUntilStarted();
   host = window.Field<Process>("host");
  }
  Assert.True(host.HasExited);
 }

 [Fact]
 public void TheCountdownShowsHoursPastADay() {
  using (Window window = new Window()) {
   window.WaitUntilStarted();
   string shown = window.On(() => {
    typeof(Desktop).GetField("expires", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(window.Form, (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds + 90061000 + 500);
    typeof(Desktop).GetMethod("UpdateTime", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(window.Form, null);
    return window.Text("time");
   });
   Assert.Equal("25:01:01", shown);
  }
 }

 [Fact]
 public void OpenVirtualHereStartsTheBundledClientAndRemembersItsPath() {
  string remembered = Path.Combine(Data, "virtualhere-path.txt");
  using (Window window = new Window()) {
   window.WaitUntilStarted();
   // A remembered path that names another program is passed over.
   Directory.CreateDirectory(Data);
   File.WriteAllText(remembered, Path.Combine(App, "node.exe"));
   window.Do(() => window.Field<Label>("vhHint").Text = "");
   window.Click("vh");
   Assert.StartsWith("VirtualHere iniciado.", window.Text("vhHint"));
   Assert.Equal(Path.Combine(App, "vhui64.exe"), File.ReadAllText(remembered));
  }
 }

 [Fact]
 public void DriverAndUmtButtonsRefuseAbsentOrAlteredFiles() {
  string[] files = { Path.Combine(App, "drivers", "Instalar-Driver-Alcorlink-SP142139.exe"), Path.Combine(App, "drivers", "SigmaBox Drivers", "1.7.26.0", "setup.exe"), Path.Combine(App, "tools", "UMT_Card_Manager_02.exe") };
  try {
   using (Window window = new Window()) {
    Assert.Equal("Instalador ausente. Extraia o pacote completo novamente.", window.ClickLabelled("Driver Octoplus"));
    Assert.Equal("Instalador ausente. Extraia o pacote completo novamente.", window.ClickLabelled("Driver Sigma"));
    Assert.Equal("UMT Card Manager ausente. Abra novamente o aplicativo completo.", window.ClickLabelled("UMT Manager"));
    foreach (string file in files) { Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllText(file, "altered"); }
    Assert.Equal("O instalador foi modificado. Abra novamente o aplicativo completo.", window.ClickLabelled("Driver Octoplus"));
    Assert.Equal("O instalador foi modificado. Abra novamente o aplicativo completo.", window.ClickLabelled("Driver Sigma"));
    Assert.Equal("O arquivo UMT foi modificado. Abra novamente o aplicativo completo.", window.ClickLabelled("UMT Manager"));
   }
  } finally { foreach (string folder in new[] { "drivers", "tools" }) if (Directory.Exists(Path.Combine(App, folder))) Directory.Delete(Path.Combine(App, folder), true); }
 }

 [Fact]
 public void PasteTrimsTheClipboardIntoTheTokenField() {
  using (Window window = new Window()) {
   window.Do(() => Clipboard.SetText("  " + Token + "\n"));
   window.ClickLabelled("COLAR");
   Assert.Equal(Token, window.Text("password"));
  }
 }
}
