using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ProgramGuncelleme.Tests
{
    // FormGuncellemeYeni, Program.Main'deki gibi açılır (STA iş parçacığında Application.Run) ve testten sürülür.
    internal sealed class AcikForm : IDisposable
    {
        /// <summary>
        /// Written by the listener task, read by tests after Guncelle returns; holds the raw URL of
        /// the last request.
        /// </summary>
        public static string SonIstek;
        private FormGuncellemeYeni Form;
        private readonly ManualResetEventSlim kapandi = new ManualResetEventSlim();

        // Test exe'si 0 veya 1 ile başlatılırsa formu o parametreyle açar, listenin durumunu çalıştırmadan önce ve sonra yazar.
        [STAThread]
        public static int Main(string[] args)
        {
            // Exactly one argument "0" or "1" selects child mode for the parameter test; anything
            // else goes to the xUnit runner.
            if (args.Length == 1 && (args[0] == "0" || args[0] == "1"))
            {
                using (var f = new AcikForm())
                {
                    Console.WriteLine(f.Durum());
                    // A null type keeps the list as the parameter left it.
                    f.Baslat(null, DialogResult.No);
                    Console.WriteLine(f.Durum());
                }
                return 0;
            }
            return Xunit.Runner.InProc.SystemConsole.ConsoleRunner.Run(args).GetAwaiter().GetResult();
        }

        // Mono, await devamlarını ilk UI iş parçacığına gönderir; bu yüzden bütün formlar aynı STA iş parçacığında sırayla açılır.
        private static readonly BlockingCollection<Action> Kuyruk = new BlockingCollection<Action>();

        static AcikForm()
        {
            // One consumer thread runs each queued Application.Run to completion, so a form opens
            // only after the previous one has closed.
            var thread = new Thread(() => { foreach (Action islem in Kuyruk.GetConsumingEnumerable()) islem(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public AcikForm()
        {
            var hazir = new ManualResetEventSlim();
            Kuyruk.Add(() =>
            {
                Form = new FormGuncellemeYeni();
                Form.Shown += (s, e) => hazir.Set();
                Application.Run(Form);
                kapandi.Set();
            });
            // Waiting for Shown guarantees Form is assigned and has a handle before any Invoke.
            if (!hazir.Wait(30000)) throw new TimeoutException("Form açılmadı.");
        }

        /// <summary>
        /// A renamed field makes GetField return null and this throws.
        /// </summary>
        private Control Alan(string ad) => (Control)typeof(FormGuncellemeYeni).GetField(ad, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        private ComboBox Liste => (ComboBox)Alan("comboGuncellemeTipi");
        private T Calistir<T>(Func<T> islem) => (T)Form.Invoke(islem);

        public string Log => Calistir(() => Alan("richLog").Text);
        public string Durum() => Calistir(() => Liste.SelectedItem + " " + Liste.Enabled);

        // Tipi seçer, "Güncellemeyi Başlat"a basar, çıkan mesaj kutularına cevap verir ve düğme yeniden açılınca logu döner.
        public string Baslat(int? tip, DialogResult cevap)
        {
            Control dugme = Alan("buttonBaslat");
            Calistir(() => { if (tip.HasValue) Liste.SelectedIndex = tip.Value; ((Button)dugme).PerformClick(); return 0; });
            DateTime son = DateTime.Now.AddSeconds(60);
            // The button stays disabled while the update runs; re-enabling marks the end.
            while (!Calistir(() => dugme.Enabled))
            {
                if (DateTime.Now > son) throw new TimeoutException(Log);
                Calistir(() =>
                {
                    // Any open form other than the main one is treated as a message box; setting
                    // DialogResult closes it with the answer.
                    Form kutu = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form);
                    if (kutu != null) kutu.DialogResult = cevap;
                    return 0;
                });
                Thread.Sleep(100);
            }
            return Log;
        }

        // Ayardaki adreste paketi (null ise 404) sunan bir HttpListener ile güncellemeyi çalıştırır.
        public static string Guncelle(int tip, byte[] paket, DialogResult cevap)
        {
            var dinleyici = new HttpListener();
            // HttpListener requires the prefix to end with a slash.
            dinleyici.Prefixes.Add(ConfigurationManager.AppSettings["GuncellemeAdresi"]);
            dinleyici.Start();
            Task.Run(async () =>
            {
                // Serves every request until Close makes GetContextAsync throw and ends the task.
                while (true)
                {
                    HttpListenerContext c = await dinleyici.GetContextAsync();
                    SonIstek = c.Request.RawUrl;
                    if (paket == null) c.Response.StatusCode = 404;
                    else
                    {
                        c.Response.ContentLength64 = paket.Length;
                        c.Response.OutputStream.Write(paket, 0, paket.Length);
                    }
                    c.Response.Close();
                }
            });
            try
            {
                // The form closes before the listener does, so its requests are still answered.
                using (var f = new AcikForm()) return f.Baslat(tip, cevap);
            }
            finally
            {
                dinleyici.Close();
            }
        }

        // Ad ve içerik (string veya byte[]) çiftlerinden zip paketi yapar.
        public static byte[] Paket(params object[] adIcerik)
        {
            var ms = new MemoryStream();
            // leaveOpen keeps the stream usable after disposing writes the central directory.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                // Arguments come in name/content pairs; an odd count throws.
                for (int i = 0; i < adIcerik.Length; i += 2)
                {
                    byte[] icerik = adIcerik[i + 1] as byte[] ?? Encoding.UTF8.GetBytes((string)adIcerik[i + 1]);
                    using (Stream s = zip.CreateEntry((string)adIcerik[i]).Open()) s.Write(icerik, 0, icerik.Length);
                }
            }
            return ms.ToArray();
        }

        public void Dispose()
        {
            Calistir(() => { Form.Close(); return 0; });
            // Blocks until Application.Run returns, freeing the queue thread.
            kapandi.Wait();
        }
    }
}
