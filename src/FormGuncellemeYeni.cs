/*
 * Downloads an update archive chosen in the combo box, unpacks it into an Extracted folder under
 * an Update folder next to the running executable, and copies the unpacked files over the
 * application directory. The start button runs CalistirAsync, which first makes sure the main
 * application's processes are gone, either by killing them or by asking the user to retry. It then
 * downloads with throttled progress, extracts with a containment check on every entry, picks the
 * source folder, copies it, empties the Update folder and offers to launch the program.
 * UpdateFolderPath is the shared working location, and progress and errors go to the colored log
 * through AppendLog.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ProgramGuncelleme
{
    public class FormGuncellemeYeni : Form
    {
        private System.Windows.Forms.Label label1;
        /// <summary>
        /// Index 0 is the mini update and index 1 the general update; CalistirAsync and the Load
        /// handler both rely on this order.
        /// </summary>
        private System.Windows.Forms.ComboBox comboGuncellemeTipi;
        private System.Windows.Forms.Button buttonBaslat;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.RichTextBox richLog;

        private System.ComponentModel.IContainer components = null;

        public FormGuncellemeYeni()
        {
            InitializeComponent();

            // Load runs after the constructor and may override this default from a command-line
            // argument. Shown then creates the Update folder early so its path appears in the log.
            comboGuncellemeTipi.SelectedIndex = 0; // default mini
            this.Shown += FormGuncellemeYeni_Shown;
        }

        /// <summary>
        /// Recomputed on every access, always under the executable's own directory.
        /// </summary>
        private string UpdateFolderPath => Path.Combine(Application.StartupPath, "Update");

        private void FormGuncellemeYeni_Shown(object sender, EventArgs e)
        {
            EnsureUpdateFolder();
        }

        private async void buttonBaslat_Click(object sender, EventArgs e)
        {
            // The enabled state is saved so that a selector locked by the command-line argument
            // stays locked after the run. The finally block restores the controls even when
            // CalistirAsync throws.
            bool listeAcikti = comboGuncellemeTipi.Enabled;
            buttonBaslat.Enabled = false;
            comboGuncellemeTipi.Enabled = false;
            progressBar1.Value = 0;

            try
            {
                await CalistirAsync();
            }
            finally
            {
                buttonBaslat.Enabled = true;
                comboGuncellemeTipi.Enabled = listeAcikti;
            }
        }

        private async Task CalistirAsync()
        {
            // Güncelleme başlamadan önce Quantum Erp kapalı olmalı
            if (!await EnsureQuantumErpClosedAsync())
            {
                AppendLog("> Quantum Erp kapatılmadan güncellemeye devam edilemez.", Color.Red);
                return;
            }

            if (!EnsureUpdateFolder())
            {
                AppendLog("> Update klasörü oluşturulamadı, işlem durdu.", Color.Red);
                return;
            }

            // The file name is appended straight to the configured base address with no separator,
            // so the setting must end with a slash. Index 0 gives ".../Update%20Mini.zip" and any
            // other index gives ".../Update.zip".
            string url = comboGuncellemeTipi.SelectedIndex == 0
                ? ConfigurationManager.AppSettings["GuncellemeAdresi"] + "Update%20Mini.zip"
                : ConfigurationManager.AppSettings["GuncellemeAdresi"] + "Update.zip";

            // Example: ".../Update%20Mini.zip" yields the local file name "Update Mini.zip", with
            // %20 turned back into a space.
            string zipFileName = Uri.UnescapeDataString(Path.GetFileName(new Uri(url).LocalPath));
            string zipFilePath = Path.Combine(UpdateFolderPath, zipFileName);
            string extractPath = Path.Combine(UpdateFolderPath, "Extracted");

            AppendLog("> " + zipFileName + " indiriliyor...", Color.DarkBlue);
            bool indirmeBasarili = await IndirAsync(url, zipFilePath);
            if (!indirmeBasarili)
            {
                AppendLog("> İndirme başarısız, işlem durdu.", Color.Red);
                return;
            }

            AppendLog("> İndirme tamamlandı, dosyalar açılıyor...", Color.DarkGreen);

            try
            {
                // Hazırla Extracted
                if (Directory.Exists(extractPath))
                {
                    // The old extraction is removed first so that leftovers from an earlier
                    // archive are not copied over the application.
                    Directory.Delete(extractPath, true);
                }
                Directory.CreateDirectory(extractPath);

                // Zip aç
                string extractRoot = Path.GetFullPath(extractPath);
                // The trailing separator keeps the prefix test below from accepting a sibling
                // folder such as "Extracted2".
                if (!extractRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    extractRoot += Path.DirectorySeparatorChar;
                }

                using (ZipArchive archive = ZipFile.OpenRead(zipFilePath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Each entry path is resolved to a full path and must stay under
                        // extractRoot. Example: the entry "../x.dll" resolves to
                        // "...\Update\x.dll", fails the StartsWith test, and the whole extraction
                        // is aborted.
                        string destinationPath = Path.GetFullPath(Path.Combine(extractPath, entry.FullName));
                        if (!destinationPath.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("Arşiv girdisi hedef klasörün dışına çıkıyor: " + entry.FullName);
                        }
                        // An entry with an empty Name is a directory entry, because its full name
                        // ends with a slash.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            Directory.CreateDirectory(destinationPath);
                        }
                        else
                        {
                            // The parent directory is created here because archives may hold no
                            // separate directory entries. Existing files are overwritten.
                            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                            entry.ExtractToFile(destinationPath, true);
                        }
                    }
                }

                AppendLog("> Zip içeriği açıldı, dosyalar kopyalanıyor...", Color.DarkBlue);

                // Zip içeriğindeki kaynak klasörü belirle: tek üst klasör varsa onu, yoksa extractPath'in kendisini kullan
                string kaynakKlasor = SecilecekKaynakKlasor(extractPath, zipFileName);
                AppendLog("> Kaynak klasör: " + kaynakKlasor, Color.SteelBlue);

                // StartupPath'e kopyala (üzerine yazarak)
                KlasorKopyala(kaynakKlasor, Application.StartupPath);
                AppendLog("> Güncelleme başarıyla tamamlandı.", Color.Green);
                // The bar is set to 100 explicitly because the download only moves it when the
                // server sends a content length.
                progressBar1.Value = 100;

                // Update klasöründeki içeriği temizle
                TemizleUpdateKlasoru();

                // Güncellemeden sonra programı çalıştırmayı sor
                SorVeCalistirProgram();
            }
            catch (Exception ex)
            {
                // Any failure during extraction, source selection, copying or cleanup ends the run
                // here. Files copied before the failure stay in place, and the Update folder is
                // not cleared.
                AppendLog("> Açma/Kopyalama sırasında hata: " + ex.Message, Color.Red);
            }
        }

        private async Task<bool> IndirAsync(string url, string hedefDosya)
        {
            try
            {
                // This is a process-wide static setting, not one limited to this request.
                System.Net.ServicePointManager.Expect100Continue = false;
                // The connection bypasses any configured proxy, and no automatic decompression is
                // done, so the bytes are saved exactly as they are received.
                var handler = new HttpClientHandler
                {
                    UseProxy = false,
                    AutomaticDecompression = System.Net.DecompressionMethods.None
                };

                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed to disk in chunks instead of being buffered in memory first.
                using (var client = new HttpClient(handler))
                using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    // A non-success status throws, and the catch below turns it into a false
                    // result.
                    response.EnsureSuccessStatusCode();

                    // The length is null when the server sends none; the bar then stays still
                    // until CalistirAsync sets it to 100.
                    long? contentLength = response.Content.Headers.ContentLength;
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    using (var fileStream = new FileStream(hedefDosya, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        // The buffer is 256 KiB per read.
                        byte[] buffer = new byte[262144];
                        int okunan;
                        long toplamOkunan = 0;
                        var sw = Stopwatch.StartNew();
                        while ((okunan = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, okunan);
                            toplamOkunan += okunan;

                            // The bar is redrawn at most once every 200 ms rather than after every
                            // chunk.
                            if (contentLength.HasValue && contentLength.Value > 0 && sw.ElapsedMilliseconds >= 200)
                            {
                                // The multiplication is done in long before the division. Example:
                                // 5,000,000 of 20,000,000 bytes gives 500,000,000 / 20,000,000 =
                                // 25. The clamp keeps an overlong body within 0..100.
                                int yuzde = (int)((toplamOkunan * 100) / contentLength.Value);
                                progressBar1.Value = Math.Max(0, Math.Min(100, yuzde));
                                sw.Restart();
                            }
                        }

                        // Son durum
                        if (contentLength.HasValue && contentLength.Value > 0)
                        {
                            // A final update is needed because the last chunks may have arrived
                            // inside a 200 ms window that never refreshed the bar.
                            int yuzde = (int)((toplamOkunan * 100) / contentLength.Value);
                            progressBar1.Value = Math.Max(0, Math.Min(100, yuzde));
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // A partly written file is left in the Update folder. The caller stops the run
                // when it receives false.
                AppendLog("> İndirme hatası: " + ex.Message, Color.Red);
                return false;
            }
        }

        /// <summary>
        /// All subdirectories are created before any file is copied, so every target folder exists.
        /// Each target path is made by swapping the source prefix for the target. Example:
        /// "...\Extracted\Update Mini\bin\a.dll" copied to StartupPath becomes
        /// "StartupPath\bin\a.dll". Existing files are overwritten.
        /// </summary>
        private void KlasorKopyala(string kaynak, string hedef)
        {
            // Alt klasörleri oluştur
            foreach (string dir in Directory.GetDirectories(kaynak, "*", SearchOption.AllDirectories))
            {
                string newDir = dir.Replace(kaynak, hedef);
                Directory.CreateDirectory(newDir);
            }

            // Dosyaları kopyala (üzerine yaz)
            foreach (string file in Directory.GetFiles(kaynak, "*", SearchOption.AllDirectories))
            {
                string newFile = file.Replace(kaynak, hedef);
                File.Copy(file, newFile, true);
            }
        }

        /// <summary>
        /// Falls back to extractPath itself when neither rule matches or when listing the folder
        /// throws; the exception is only logged as a warning.
        /// </summary>
        private string SecilecekKaynakKlasor(string extractPath, string zipFileName)
        {
            string secilen = extractPath;
            try
            {
                var topFiles = Directory.GetFiles(extractPath, "*", SearchOption.TopDirectoryOnly);
                var topDirs = Directory.GetDirectories(extractPath, "*", SearchOption.TopDirectoryOnly);

                // Example: an archive holding just the folder "Update" with no loose files uses
                // that folder. If loose files also sit at the top, the method looks for a folder
                // named like the archive ("Update Mini" for "Update Mini.zip"), matched
                // case-insensitively.
                if (topFiles.Length == 0 && topDirs.Length == 1)
                {
                    // Zip tek kök klasör içeriyorsa onu kullan
                    secilen = topDirs[0];
                }
                else
                {
                    // Zip adı ile aynı isimde klasör varsa onu tercih et
                    string expected = Path.GetFileNameWithoutExtension(zipFileName);
                    string match = topDirs.FirstOrDefault(d => string.Equals(Path.GetFileName(d), expected, StringComparison.OrdinalIgnoreCase));
                    if (!string.IsNullOrEmpty(match))
                    {
                        secilen = match;
                    }
                }
            }
            catch (Exception ex)
            {
                AppendLog("> Kaynak klasör belirlenirken uyarı: " + ex.Message, Color.DarkOrange);
            }
            return secilen;
        }

        /// <summary>
        /// Empties the Update folder but keeps the folder itself, which is also recreated at the
        /// start of each run.
        /// </summary>
        private void TemizleUpdateKlasoru()
        {
            try
            {
                if (Directory.Exists(UpdateFolderPath))
                {
                    // Alt klasörleri sil
                    foreach (string dir in Directory.GetDirectories(UpdateFolderPath))
                    {
                        // Each deletion swallows its own error, so one locked item does not stop
                        // the rest from being removed.
                        try { Directory.Delete(dir, true); } catch { }
                    }
                    // Dosyaları sil
                    foreach (string file in Directory.GetFiles(UpdateFolderPath))
                    {
                        try { File.Delete(file); } catch { }
                    }
                    AppendLog("> Update klasörü içeriği temizlendi.", Color.SteelBlue);
                }
            }
            catch (Exception ex)
            {
                AppendLog("> Update klasörü silinemedi: " + ex.Message, Color.DarkOrange);
            }
        }

        private void AppendLog(string mesaj, Color renk)
        {
            // The method may be called off the UI thread; it then re-runs itself synchronously on
            // the control's thread.
            if (richLog.InvokeRequired)
            {
                richLog.Invoke(new Action(() => AppendLog(mesaj, renk)));
                return;
            }

            int baslangic = richLog.TextLength;
            richLog.AppendText(mesaj + Environment.NewLine);
            // The color applies only to the message range and not to the appended newline. The
            // caret is then moved to the end so the scroll shows the newest line.
            richLog.SelectionStart = baslangic;
            richLog.SelectionLength = mesaj.Length;
            richLog.SelectionColor = renk;
            richLog.SelectionStart = richLog.TextLength;
            richLog.ScrollToCaret();
        }

        /// <summary>
        /// CreateDirectory does nothing when the folder already exists. This method runs both on
        /// Shown and at the start of each run, and it logs the folder path every time.
        /// </summary>
        private bool EnsureUpdateFolder()
        {
            try
            {
                Directory.CreateDirectory(UpdateFolderPath);
                AppendLog("> Update klasörü hazır: " + UpdateFolderPath, Color.SteelBlue);
                return true;
            }
            catch (Exception ex)
            {
                AppendLog("> Update klasörü oluşturulamadı: " + ex.Message, Color.Red);
                return false;
            }
        }

        /// <summary>
        /// Runs only after a successful copy. The program is launched only when the user answers
        /// Yes and the executable exists in the application directory.
        /// </summary>
        private void SorVeCalistirProgram()
        {
            string erpExe = Path.Combine(Application.StartupPath, "Quantum Erp.exe");

            var result = MessageBox.Show(
                "Güncelleme tamamlandı. Program açılsın mı?",
                "Quantum ERP",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question
            );

            if (result != DialogResult.Yes)
            {
                AppendLog("> Kullanıcı programı başlatmadı.", Color.SteelBlue);
                return;
            }

            if (!File.Exists(erpExe))
            {
                AppendLog("> Program bulunamadı: " + erpExe, Color.Red);
                return;
            }

            try
            {
                Process.Start(erpExe);
                AppendLog("> Program başlatıldı.", Color.DarkGreen);
            }
            catch (Exception ex)
            {
                AppendLog("> Program başlatılamadı: " + ex.Message, Color.Red);
            }
        }

        /// <summary>
        /// args[0] is the executable path, so args[1] is the first user argument. Only "0" selects
        /// the mini update; any other value selects the general update and also locks the selector.
        /// </summary>
        private void FormGuncellemeYeni_Load(object sender, EventArgs e)
        {
            var args = Environment.GetCommandLineArgs();
            if (args.Length > 1)
            {
                string param = args[1];
                // "0" => Mini (index 0), "1" => Genel (index 1)
                bool miniTipi = (param == "0");
                comboGuncellemeTipi.SelectedIndex = miniTipi ? 0 : 1;
                comboGuncellemeTipi.Enabled = false; // Kullanıcı değiştiremesin
                AppendLog("> Parametre algılandı (" + param + "), seçim kilitlendi.", Color.SteelBlue);
            }
        }

        /// <summary>
        /// The loop ends only when no matching process remains, when killing succeeds, or when the
        /// user picks Cancel. Retry waits one second and scans again.
        /// </summary>
        private async Task<bool> EnsureQuantumErpClosedAsync()
        {
            while (true)
            {
                var running = FindQuantumErpProcesses().ToList();
                if (running.Count == 0)
                {
                    return true;
                }

                AppendLog("> Quantum Erp çalışıyor, güncelleme için kapatılacak.", Color.DarkOrange);
                // If killing fails, the user is asked to close the processes by hand.
                bool killed = TryKillProcesses(running);

                if (killed)
                {
                    AppendLog("> Quantum Erp süreçleri sonlandırıldı.", Color.DarkGreen);
                    return true;
                }

                var res = MessageBox.Show(
                    "Quantum Erp çalışıyor. Güncelleme için kapatılması gerekiyor.\nLütfen Görev Yöneticisi'nden kapatın ve Tekrar Dene'ye basın.",
                    "Quantum ERP kapatılmalı",
                    MessageBoxButtons.RetryCancel,
                    MessageBoxIcon.Warning
                );

                if (res == DialogResult.Cancel)
                {
                    AppendLog("> Kullanıcı güncellemeyi iptal etti. Quantum Erp açık.", Color.Red);
                    return false;
                }

                await Task.Delay(1000);
            }
        }

        /// <summary>
        /// A process matches when its main module path ends with the executable name; failing that,
        /// its process name is checked for both expected words. The sequence is lazy, so callers
        /// materialize it with ToList.
        /// </summary>
        private IEnumerable<Process> FindQuantumErpProcesses()
        {
            foreach (var p in Process.GetProcesses())
            {
                bool isMatch = false;
                try
                {
                    string path = null;
                    // Reading MainModule can throw for processes the caller cannot inspect. That
                    // exception is ignored and the process-name check is used instead.
                    try { path = p.MainModule?.FileName; } catch { }
                    if (!string.IsNullOrEmpty(path) && path.EndsWith("Quantum Erp.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        isMatch = true;
                    }
                    else
                    {
                        string name = p.ProcessName;
                        if (!string.IsNullOrEmpty(name) && name.IndexOf("Quantum", StringComparison.OrdinalIgnoreCase) >= 0 && name.IndexOf("Erp", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            isMatch = true;
                        }
                    }
                }
                catch
                {
                    // Bazı prosesler erişime kapalı olabilir; atla
                }

                // Non-matching handles are disposed at once. Matching ones are handed to the
                // caller, which becomes responsible for disposing them.
                if (isMatch)
                {
                    yield return p;
                }
                else
                {
                    p.Dispose();
                }
            }
        }

        /// <summary>
        /// Every handle passed in is disposed in the finally block, whether or not it was killed.
        /// </summary>
        private bool TryKillProcesses(IEnumerable<Process> processes)
        {
            foreach (var p in processes)
            {
                try
                {
                    if (!p.HasExited)
                    {
                        p.Kill();
                        // The method waits up to 3000 ms for each process to exit before moving
                        // on.
                        p.WaitForExit(3000);
                    }
                }
                catch
                {
                    // Kapanmayan süreç aşağıda yeniden aranır
                }
                finally
                {
                    p.Dispose();
                }
            }

            // The result comes from a fresh scan, not from individual Kill outcomes. These handles
            // are needed only for counting, so they are disposed immediately.
            var kalanlar = FindQuantumErpProcesses().ToList();
            kalanlar.ForEach(p => p.Dispose());
            return kalanlar.Count == 0;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the five controls and their layout. The order of the combo box items fixes the
        /// meaning of index 0 and index 1 that is used elsewhere.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.comboGuncellemeTipi = new System.Windows.Forms.ComboBox();
            this.buttonBaslat = new System.Windows.Forms.Button();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.richLog = new System.Windows.Forms.RichTextBox();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 15);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(86, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Güncelleme Tipi:";
            // 
            // comboGuncellemeTipi
            // 
            this.comboGuncellemeTipi.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboGuncellemeTipi.FormattingEnabled = true;
            this.comboGuncellemeTipi.Items.AddRange(new object[] { "Mini Güncelleme", "Genel Güncelleme" });
            this.comboGuncellemeTipi.Location = new System.Drawing.Point(110, 12);
            this.comboGuncellemeTipi.Name = "comboGuncellemeTipi";
            this.comboGuncellemeTipi.Size = new System.Drawing.Size(184, 21);
            this.comboGuncellemeTipi.TabIndex = 1;
            // 
            // buttonBaslat
            // 
            this.buttonBaslat.Location = new System.Drawing.Point(310, 10);
            this.buttonBaslat.Name = "buttonBaslat";
            this.buttonBaslat.Size = new System.Drawing.Size(140, 25);
            this.buttonBaslat.TabIndex = 2;
            this.buttonBaslat.Text = "Güncellemeyi Başlat";
            this.buttonBaslat.UseVisualStyleBackColor = true;
            this.buttonBaslat.Click += new System.EventHandler(this.buttonBaslat_Click);
            // 
            // progressBar1
            // 
            this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBar1.Location = new System.Drawing.Point(15, 45);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(559, 20);
            this.progressBar1.TabIndex = 3;
            // 
            // richLog
            // 
            this.richLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.richLog.Location = new System.Drawing.Point(15, 75);
            this.richLog.Name = "richLog";
            this.richLog.ReadOnly = true;
            this.richLog.Size = new System.Drawing.Size(559, 335);
            this.richLog.TabIndex = 4;
            this.richLog.Text = "";
            // 
            // FormGuncellemeYeni
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(599, 430);
            this.Controls.Add(this.richLog);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.buttonBaslat);
            this.Controls.Add(this.comboGuncellemeTipi);
            this.Controls.Add(this.label1);
            this.Name = "FormGuncellemeYeni";
            this.Text = "Program Güncelleme";
            this.Load += new System.EventHandler(this.FormGuncellemeYeni_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
