/*
 * Runs the real Desktop form with Application.Run on a UI thread, as Main does, and lets a test
 * act on its controls there and wait for what the window shows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

sealed class Window : IDisposable {
 public Desktop Form;
 readonly ManualResetEventSlim closed = new ManualResetEventSlim();
 /// <summary>
 /// Every window runs on this one thread: Mono posts await continuations to the first UI thread
 /// that Windows Forms saw, so a window on a second thread would never resume.
 /// </summary>
 static readonly BlockingCollection<Action> Windows = new BlockingCollection<Action>();
 static Window() {
  Thread ui = new Thread(() => { foreach (Action run in Windows.GetConsumingEnumerable()) run(); }) { IsBackground = true };
  ui.SetApartmentState(ApartmentState.STA);
  ui.Start();
 }

 public Window() {
  using (ManualResetEventSlim shown = new ManualResetEventSlim()) {
   Windows.Add(() => { Form = new Desktop(); Form.Shown += (s, e) => shown.Set(); Application.Run(Form); closed.Set(); });
   if (!shown.Wait(30000)) throw new TimeoutException("The window did not open.");
  }
 }

 public T Field<T>(string name) { return (T)typeof(Desktop).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form); }
 public T On<T>(Func<T> read) { return (T)Form.Invoke(read); }
 public void Do(Action act) { Form.Invoke(act); }
 public string Text(string control) { return On(() => Field<Control>(control).Text); }
 public void Click(string control) { Do(() => Field<Button>(control).PerformClick()); }
 /// <summary>Clicks a button that the form keeps in no field, found by its text, and reads the message it leaves.</summary>
 public string ClickLabelled(string text) { return On(() => { Buttons(Form).First(b => b.Text == text).PerformClick(); return Text("message"); }); }
 static IEnumerable<Button> Buttons(Control parent) { return parent.Controls.Cast<Control>().SelectMany(c => Buttons(c).Concat(c is Button ? new[] { (Button)c } : new Button[0])); }

 public void WaitFor(string control, string text) {
  DateTime end = DateTime.Now.AddSeconds(30);
  while (Text(control) != text) {
   if (DateTime.Now > end) throw new TimeoutException(control + " shows \"" + Text(control) + "\", not \"" + text + "\".");
   Thread.Sleep(100);
  }
 }
 public void WaitUntilStarted() { WaitFor("state", "Token vinculado ao primeiro PC e usuário do Windows."); }

 /// <summary>A test's own call to the rental stand-in, which the program never makes.</summary>
 public void Service(string route, string body) {
  using (HttpClient http = new HttpClient(new HttpClientHandler { UseProxy = false }))
   http.PostAsync(On(() => Field<string>("url")) + route, new StringContent(body, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
 }

 public void Dispose() {
  Form.BeginInvoke(new Action(Form.Close));
  if (!closed.Wait(30000)) throw new TimeoutException("The window did not close.");
 }
}
