using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static ProgramGuncelleme.Tests.AcikForm;

namespace ProgramGuncelleme.Tests
{
    public class GuncellemeTestleri
    {
        /// <summary>
        /// Tests write into the real startup folder and delete what they add.
        /// </summary>
        private static readonly string Klasor = Application.StartupPath;
        private static readonly string UpdateKlasoru = Path.Combine(Klasor, "Update");

        [Fact]
        public void Acilis_MiniSecili_ListeAcik_UpdateKlasoruHazir()
        {
            // Deleting first proves the form creates the folder.
            if (Directory.Exists(UpdateKlasoru)) Directory.Delete(UpdateKlasoru, true);
            using (var f = new AcikForm())
            {
                Assert.Equal("Mini Güncelleme True", f.Durum());
                Assert.Contains("> Update klasörü hazır: " + UpdateKlasoru, f.Log);
            }
            Assert.True(Directory.Exists(UpdateKlasoru));
        }

        [Fact]
        public void Parametre_ListeyiKilitler_BasarisizCalismadanSonraDa()
        {
            foreach (var (parametre, tip) in new[] { ("0", "Mini Güncelleme"), ("1", "Genel Güncelleme") })
            {
                // The running process is the runtime host, so the test assembly path goes first,
                // then the parameter.
                var bilgi = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, "\"" + typeof(AcikForm).Assembly.Location + "\" " + parametre)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                using (Process p = Process.Start(bilgi))
                {
                    string cikti = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    // Before and after a failed run the list shows the parameter's type and stays
                    // disabled; "\r" is stripped for line-ending independence.
                    Assert.Equal(tip + " False\n" + tip + " False\n", cikti.Replace("\r", ""));
                }
            }
        }

        [Fact]
        public void CalisanErpKapatilir_GuncellemeSurer()
        {
            string dizin = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            // A copy of sleep under the ERP name gives the form a matching process that outlives
            // the update.
            File.Copy("/bin/sleep", Path.Combine(dizin, "Quantum Erp"));
            using (Process erp = Process.Start(Path.Combine(dizin, "Quantum Erp"), "60"))
            {
                string log = Guncelle(0, Paket(), DialogResult.No);
                Assert.True(erp.HasExited);
                Assert.Contains("> Quantum Erp süreçleri sonlandırıldı.", log);
                Assert.Contains("> Güncelleme başarıyla tamamlandı.", log);
            }
            Directory.Delete(dizin, true);
        }

        [Fact]
        public void GenelSecilince_UpdateZipIndirilir()
        {
            Assert.Contains("> Güncelleme başarıyla tamamlandı.", Guncelle(1, Paket(), DialogResult.No));
            // Type 1 requests Update.zip; type 0 requests "Update Mini.zip".
            Assert.Equal("/Erp/Update.zip", SonIstek);
        }

        [Fact]
        public void SunucuBulamazsa_IndirmeBasarisiz_HicbirSeyKurulmaz()
        {
            string log = Guncelle(0, null, DialogResult.No);
            Assert.Contains("> İndirme başarısız, işlem durdu.", log);
            Assert.DoesNotContain("Zip içeriği açıldı", log);
        }

        [Fact]
        public void TekUstKlasorluPaket_StartupPathKurulur_UpdateBosalir()
        {
            File.WriteAllText(Path.Combine(Klasor, "deneme1.txt"), "eski");
            // A single top-level folder is stripped, so its contents land directly in the startup
            // folder.
            string log = Guncelle(0, Paket("Paket/deneme1.txt", "yeni1", "Paket/DenemeAlt/deneme2.txt", "yeni2"), DialogResult.No);
            Assert.Equal("/Erp/Update%20Mini.zip", SonIstek);
            Assert.Contains("> Güncelleme başarıyla tamamlandı.", log);
            Assert.Equal("yeni1", File.ReadAllText(Path.Combine(Klasor, "deneme1.txt")));
            Assert.Equal("yeni2", File.ReadAllText(Path.Combine(Klasor, "DenemeAlt", "deneme2.txt")));
            Assert.Empty(Directory.GetFileSystemEntries(UpdateKlasoru));
            File.Delete(Path.Combine(Klasor, "deneme1.txt"));
            Directory.Delete(Path.Combine(Klasor, "DenemeAlt"), true);
        }

        [Fact]
        public void PaketKurallari_DosyaVeKlasorYanYanaKoktenKopyalanir_DisariCikanGirdiReddedilir()
        {
            // A root file beside a folder means nothing is stripped.
            Guncelle(0, Paket("kok.txt", "k", "Klasor/ic.txt", "i"), DialogResult.No);
            Assert.Equal("k", File.ReadAllText(Path.Combine(Klasor, "kok.txt")));
            Assert.Equal("i", File.ReadAllText(Path.Combine(Klasor, "Klasor", "ic.txt")));
            File.Delete(Path.Combine(Klasor, "kok.txt"));
            Directory.Delete(Path.Combine(Klasor, "Klasor"), true);

            // An entry climbing out with ".." must log an error and leave no file in Update.
            string log = Guncelle(0, Paket("../disari.txt", "x"), DialogResult.No);
            Assert.Contains("> Açma/Kopyalama sırasında hata", log);
            Assert.False(File.Exists(Path.Combine(UpdateKlasoru, "disari.txt")));
        }

        [Fact]
        public void GuncellemedenSonra_ErpEvetIleBaslar_HayirVeEksikDosya()
        {
            string erpDosyasi = Path.Combine(Klasor, "Quantum Erp.exe");
            byte[] erp = File.ReadAllBytes(Path.Combine(Klasor, "../../../../stubs/Erp/bin/Debug/net48/Quantum Erp.exe"));
            Assert.Contains("> Program başlatıldı.", Guncelle(0, Paket("Quantum Erp.exe", erp), DialogResult.Yes));
            Process calisan = null;
            // Linux only: polls /proc cmdlines for the exe path, up to 50 × 100 ms.
            for (int i = 0; i < 50 && calisan == null; i++, System.Threading.Thread.Sleep(100))
            {
                calisan = Process.GetProcesses().FirstOrDefault(p => File.Exists("/proc/" + p.Id + "/cmdline")
                    && File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains(erpDosyasi));
            }
            Assert.NotNull(calisan);
            calisan.Kill();
            File.Delete(erpDosyasi);

            // With the exe deleted, No logs "not started" and Yes logs "not found" with the full
            // path.
            Assert.Contains("> Kullanıcı programı başlatmadı.", Guncelle(0, Paket(), DialogResult.No));
            Assert.Contains("> Program bulunamadı: " + erpDosyasi, Guncelle(0, Paket(), DialogResult.Yes));
        }
    }
}
