/*
 * Runs a four-step wizard (install type, location, copying, done) and performs the installation.
 * InstallAsync first checks the Visual C++ runtimes on a worker thread. It then unpacks the zip
 * embedded in the assembly and, through Extract, writes helper scripts, a desktop shortcut,
 * firewall rules, a recovery launcher and a first snapshot. Progress travels back to the form
 * through an IProgress callback. The form-level fields step, installedExe and shortcutCreated
 * carry the results from InstallAsync to Render and to the final Next click. The static steps can
 * also run without the form through the two internal wrappers.
 */
using System.Diagnostics;
using System.IO.Compression;

namespace QuasaNo;

public sealed class InstallerForm : Form
{
    /// <summary>
    /// Current wizard page: 0 is the install type, 1 the location, 2 the install page and 3 the
    /// finish page. The button handlers and Render read it.
    /// </summary>
    private int step;
    /// <summary>
    /// Set only after a successful Extract. The final Next click launches it when the launch box is
    /// ticked.
    /// </summary>
    private string? installedExe;
    /// <summary>
    /// Chooses which of the two finish texts Render shows on step 3.
    /// </summary>
    private bool shortcutCreated;
    /// <summary>
    /// Holds the controls of the current page. Render empties it and refills it on every step
    /// change.
    /// </summary>
    private readonly Panel body = new() { Location = new(242, 105), Size = new(525, 282) };
    private readonly Panel sidebar = new() { Location = new(0, 0), Size = new(218, 460), BackColor = Color.FromArgb(193, 77, 24) };
    private readonly Label brand = new() { Location = new(18, 52), Size = new(190, 125), ForeColor = Color.White, BackColor = Color.Transparent, Font = new("Segoe UI", 25, FontStyle.Bold), Text = "GALRELIX\nRESTORAN" };
    private readonly Label steps = new() { Location = new(18, 205), Size = new(190, 210), ForeColor = Color.White, BackColor = Color.Transparent, Font = new("Segoe UI", 10), Text = "01  Kurulum türü\n\n02  Kurulum konumu\n\n03  Dosyalar yükleniyor\n\n04  Tamamlandı" };
    private readonly Label heading = new() { Location = new(246, 28), Size = new(510, 52), Font = new("Segoe UI", 16, FontStyle.Bold), Text = "GALRELIX RESTORAN V4" };
    /// <summary>
    /// One shared description label. Each page reuses it with its own text.
    /// </summary>
    private readonly Label desc = new() { Location = new(12, 12), Size = new(500, 54), Font = new("Segoe UI", 10) };
    private readonly RadioButton fresh = new() { Location = new(18, 85), AutoSize = true, Text = "İlk Kurulum", Checked = true };
    private readonly RadioButton keep = new() { Location = new(18, 119), AutoSize = true, Text = "Mevcut Kayıtlarla Devam Et" };
    private readonly TextBox location = new() { Location = new(12, 103), Size = new(407, 27) };
    private readonly Button browse = new() { Location = new(428, 102), Size = new(86, 28), Text = "Gözat..." };
    private readonly ProgressBar progress = new() { Location = new(12, 110), Size = new(500, 25), Minimum = 0, Maximum = 100 };
    private readonly Label detail = new() { Location = new(12, 151), Size = new(505, 65) };
    private readonly CheckBox launch = new() { Location = new(12, 112), Size = new(470, 30), Text = "GALRELIX RESTORAN programını şimdi aç", Checked = true };
    private readonly Button back = new() { Location = new(512, 414), Size = new(75, 31), Text = "< Geri" };
    private readonly Button next = new() { Location = new(597, 414), Size = new(75, 31), Text = "İleri >" };
    private readonly Button cancel = new() { Location = new(682, 414), Size = new(75, 31), Text = "İptal" };
    /// <summary>
    /// The location box starts with this path. InstallAsync resolves whatever the box holds.
    /// </summary>
    private readonly string defaultPath = @"C:\GALRELIX RESTORAN TUM";
    public InstallerForm()
    {
        Text = "GALRELIX RESTORAN V4"; ClientSize = new(780, 460); StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; Font = new("Segoe UI", 9.0f); BackColor = Color.White;
        sidebar.Controls.AddRange(new Control[] { brand, steps });
        Controls.AddRange(new Control[] { sidebar, heading, body, back, next, cancel });
        next.BackColor = Color.FromArgb(225, 105, 31); next.ForeColor = Color.White; next.FlatStyle = FlatStyle.Flat;
        back.FlatStyle = FlatStyle.Flat; cancel.FlatStyle = FlatStyle.Flat;
        progress.Style = ProgressBarStyle.Continuous;
        // The location cannot be typed into and the browse button starts disabled, so the install
        // goes to defaultPath.
        location.Text = defaultPath; location.ReadOnly = true; browse.Enabled = false;
        // Back works only from steps 1 and 2. From the finish page, or while step is 0, it does
        // nothing.
        back.Click += (_, _) => { if (step > 0 && step < 3) { step--; Render(); } };
        next.Click += async (_, _) =>
        {
            // Steps 0 and 1 just advance the page. Step 2 runs the install, which sets step
            // itself. Any later click launches the program if wanted and closes the form.
            if (step < 2) { step++; Render(); }
            else if (step == 2) { await InstallAsync(); }
            else { if (launch.Checked && installedExe is not null) StartProgram(installedExe); Close(); }
        };
        cancel.Click += (_, _) => Close();
        browse.Click += (_, _) => { using var d = new FolderBrowserDialog { Description = "GALRELIX RESTORAN kurulum klasörü", SelectedPath = location.Text }; if (d.ShowDialog(this) == DialogResult.OK) location.Text = d.SelectedPath; };
        Render();
    }
    private void Render()
    {
        body.Controls.Clear();
        // Cancel is disabled on the install page, so the form cannot be closed with it while that
        // page is shown.
        back.Enabled = step > 0 && step < 3; cancel.Enabled = step != 2;
        if (step == 0)
        {
            desc.Text = "Kurulum türünü seçiniz. İlk Kurulum: yeni boş müşteri profili. Mevcut Kayıt: eski müşteri ve şifre korunur.";
            body.Controls.AddRange(new Control[] { desc, fresh, keep });
            next.Text = "İleri >";
        }
        else if (step == 1)
        {
            desc.Text = "Kurulum konumu\nGALRELIX RESTORAN sabit olarak C:\\GALRELIX RESTORAN TUM klasörüne kurulacaktır.";
            body.Controls.AddRange(new Control[] { desc, location, browse });
            next.Text = "İleri >";
        }
        else if (step == 2)
        {
            desc.Text = "GALRELIX RESTORAN kuruluyor...\nHazırlanıyor  →  Dosyalar Kopyalanıyor  →  Kısayollar  →  Tamamlandı";
            // Resetting here also clears the bar when a failed or declined install sends the
            // wizard back to step 2.
            detail.Text = "Kurulum başlatılıyor..."; progress.Value = 0;
            body.Controls.AddRange(new Control[] { desc, progress, detail });
            next.Text = "Kurulumu Başlat";
        }
        else
        {
            desc.Text = "GALRELIX RESTORAN kurulumu tamamlandı!";
            detail.Text = shortcutCreated
                ? "Programınız kullanıma hazır. Masaüstü kısayolu oluşturuldu.\nEski müşteri verileri silinmemiştir."
                : "Program kuruldu ancak masaüstü kısayolu oluşturulamadı.\nKurulum klasöründeki GALRELIX_RESTORAN.exe ile açabilirsiniz.";
            body.Controls.AddRange(new Control[] { desc, launch, detail });
            // Moves the shared detail label below the launch checkbox, which sits where the
            // progress bar sits on step 2.
            detail.Location = new(12, 156); next.Text = "Tamamla";
        }
    }
    async Task InstallAsync()
    {
        string target;
        // The path is resolved to an absolute form. A bare drive root such as "C:\" equals its own
        // GetPathRoot and is rejected. Any failure returns the user to the location page.
        try { target = Path.GetFullPath(location.Text); if (target == Path.GetPathRoot(target)) throw new IOException("Disk köküne kurulum yapılamaz."); }
        catch (Exception ex) { MessageBox.Show("Geçersiz kurulum konumu: " + ex.Message); step = 1; Render(); return; }
        // Both buttons stay disabled during the awaits, so the handlers cannot start a second
        // install. The finally block re-enables them to match the resulting step.
        next.Enabled = false; back.Enabled = false;
        // Progress created on the UI thread posts each report back to that thread, so the worker
        // threads in Task.Run can update controls. Values are clamped, so 105 would show as 100.
        IProgress<(int Value,string Message)> report = new Progress<(int Value,string Message)>(x => { progress.Value = Math.Clamp(x.Value,0,100); detail.Text = x.Message; });
        try
        {
            report.Report((2, "GMP3 için gerekli Microsoft VC++ bileşenleri kontrol ediliyor..."));
            // Any runtime whose installer is not embedded ends up in this list. A runtime whose
            // embedded installer fails throws instead, and that lands in the catch below.
            var missingGmp3 = await Task.Run(() => InstallPrerequisites(report));
            if (missingGmp3.Count > 0)
            {
                string warning = "GMP3 icin gerekli bazi Microsoft VC++ paketleri bu Setup'ta bulunmuyor:\n\n"
                    + string.Join("\n", missingGmp3)
                    + "\n\nNormal GALRELIX kurulumu yapilabilir; ancak GMP3/OKC entegrasyonu eksik bilesenler kurulmadan calismayabilir.\n"
                    + "Bu paketleri resmi Microsoft kaynagindan temin ederek GMP3 destegini tamamlayin.\n\n"
                    + "GMP3 bilesenleri eksik olarak kuruluma devam etmek istiyor musunuz?";
                // Answering No leaves the wizard on the install page with a reset bar, and nothing
                // is extracted. The finally block still re-enables Next.
                if (MessageBox.Show(this, warning, "GALRELIX - GMP3 onkosul uyarisi", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    step = 2; Render(); return;
                }
            }
            var done = await Task.Run(() => Extract(target, report));
            if (missingGmp3.Count > 0)
            {
                // Leaves a note of the missing runtimes inside the install folder. A write failure
                // does not stop the install.
                try { File.WriteAllText(Path.Combine(target, "GALRELIX_GMP3_EKSIK_BILESENLER.txt"), "GMP3 icin gerekli eksik Microsoft VC++ paketleri:\n" + string.Join("\n", missingGmp3) + "\nBu paketler kurulu degilse GMP3 calismayabilir.\n"); } catch { }
            }
            installedExe = done.Exe;
            shortcutCreated = done.Shortcut;
            // Extract reports false when the firewall script failed, timed out or exited non-zero.
            // Its details are in the log file that ConfigureLanFirewall writes.
            if (!done.FirewallReady)
            {
                MessageBox.Show("Program kuruldu ancak Windows LAN guvenlik duvari izinleri otomatik tamamlanamadi. Kurulum klasorundeki GALRELIX_AG_IZINLERI_LOG.txt dosyasini kontrol edin.", "GALRELIX RESTORAN - Ag Uyarisi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Runs only for the fresh install type and only after extraction succeeded.
            if (fresh.Checked) CreateFreshCustomerProfile();
            step = 3; Render();
        }
        catch (Exception ex) { MessageBox.Show("Kurulum tamamlanamadı:\n" + ex.Message + "\n\nGALRELIX çalışıyorsa kapatıp tekrar deneyin.", "GALRELIX RESTORAN", MessageBoxButtons.OK, MessageBoxIcon.Error); step = 2; Render(); }
        finally { next.Enabled = true; back.Enabled = step > 0 && step < 3; }
    }
    /// <summary>
    /// Lets other code in the assembly run the runtime check without the form.
    /// </summary>
    internal static List<string> InstallPrerequisitesForUpdate(IProgress<(int Value, string Message)> report) => InstallPrerequisites(report);
    /// <summary>
    /// Same for the extraction and all of its follow-up steps.
    /// </summary>
    internal static (string Exe, bool Shortcut, bool FirewallReady) ExtractForUpdate(string target, IProgress<(int Value, string Message)> report) => Extract(target, report);

    /// <summary>
    /// Runs on a worker thread. It reports 25 to 100 percent and returns the exe path, whether a
    /// shortcut was made and whether the firewall setup succeeded. Any IOException it throws stops
    /// the install.
    /// </summary>
    static (string Exe,bool Shortcut,bool FirewallReady) Extract(string target, IProgress<(int Value,string Message)> report)
    {
        Directory.CreateDirectory(target);
        Directory.CreateDirectory(@"C:\GALRELIX RESTORAN YEDEK");
        // Only the backup folder, where the program writes backups and snapshots as the signed-in
        // user. The program folder keeps its inherited rights: its scripts are run elevated.
        GrantUsersModify(@"C:\GALRELIX RESTORAN YEDEK");
        using Stream payload = typeof(Program).Assembly.GetManifestResourceStream("GALRELIX.Payload") ?? throw new IOException("Kurulum içeriği bulunamadı.");
        // Reads the zip straight from the embedded resource stream, so the resource does not have
        // to be written to disk first.
        using var zip = new ZipArchive(payload, ZipArchiveMode.Read);
        // Entries with an empty Name are folder entries. Folders are created as files are written.
        var entries = zip.Entries.Where(x => !string.IsNullOrEmpty(x.Name)).ToList();
        // The trailing separator keeps a sibling such as "C:\GALRELIX RESTORAN TUMX" from passing
        // the prefix test below.
        var root = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        for (int i=0;i<entries.Count;i++)
        {
            // Every entry is resolved and must lie under root. An entry that would land outside
            // aborts the install, and files written before it stay.
            var e=entries[i]; var dest=Path.GetFullPath(Path.Combine(target,e.FullName.Replace('/',Path.DirectorySeparatorChar))); if(!dest.StartsWith(root,StringComparison.OrdinalIgnoreCase)) throw new IOException("Geçersiz dosya yolu.");
            var ext=Path.GetExtension(dest).ToLowerInvariant();
            // A data-type extension, or a path containing "resimler" or "images", marks a file to
            // keep. For example, an existing data\app.db is kept, while an existing
            // GALRELIX_RESTORAN.exe is replaced.
            bool keep=new[]{".db",".sqlite",".sqlite3",".json",".config",".xml",".ini",".dat"}.Contains(ext) || dest.Contains("resimler",StringComparison.OrdinalIgnoreCase)||dest.Contains("images",StringComparison.OrdinalIgnoreCase);
            if(!File.Exists(dest)||!keep)
            {
                // Writes to a side file first, then moves it over the target. A failed copy never
                // leaves a half-written file under the real name.
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!); var tmp=dest+".galrelix_new"; using (var s=e.Open()) using (var f=new FileStream(tmp,FileMode.Create,FileAccess.Write)) s.CopyTo(f); File.Move(tmp,dest,true);
            }
            // Reports every fourth entry and the last one. With 10 entries, i=0 gives 25+70/10=32
            // and i=9 gives 25+700/10=95.
            if(i%4==0||i==entries.Count-1) report.Report((25+(i+1)*70/Math.Max(entries.Count,1),$"Dosyalar kopyalanıyor: {i+1} / {entries.Count}"));
        }
        // Checked after the loop, so a payload without the main exe fails here even when
        // everything else was copied.
        var exe=Path.Combine(target,"GALRELIX_RESTORAN.exe"); if(!File.Exists(exe)) throw new IOException("Program EXE dosyası bulunamadı.");
        report.Report((96,"Masaüstü kısayolu oluşturuluyor..."));
        var shortcutCreated=CreateDesktopShortcut(exe,target);
        if(!shortcutCreated) report.Report((99,"Kısayol oluşturulamadı; program kurulum klasöründen açılabilir."));
        report.Report((98,"GALRELIX bağlantı onarım aracı program klasörüne hazırlanıyor..."));
        // Copies the three embedded scripts into the folder. A missing resource throws and fails
        // the whole install.
        InstallConnectionRepairTools(target);
        if(!CreateConnectionRepairLauncher(target)) report.Report((99,"UYARI: Bağlantı Onar başlatıcısı program klasöründe oluşturulamadı."));
        RemoveOldRepairDesktopShortcuts();
        report.Report((99,"Yerel ağ kasa bağlantısı hazırlanıyor..."));
        var firewall=ConfigureLanFirewall(target,exe); if(!firewall) report.Report((99,"UYARI: LAN izinleri tam uygulanamadi; ag logunu inceleyin."));
        report.Report((98,"ACİL KURTARMA hazırlanıyor..."));
        // The launcher is written before the snapshot, because the snapshot copies the folder and
        // skips only this launcher.
        CreateEmergencyRecoveryLauncher(target); EnsureInitialRecoverySnapshot(target);
        report.Report((99,"Windows yüklü programlar listesine kaydediliyor..."));
        // Passes the zip entry names together with the five files this setup writes itself.
        UninstallSupport.Register(target,entries.Select(e=>e.FullName).Concat(new[]{"ACIL KURTARMA.cmd","GALRELIX BAGLANTI ONAR.cmd","GALRELIX_FIREWALL.ps1","GALRELIX_BAGLANTI_ONAR.ps1","GALRELIX_SISTEM_ONAR.ps1"}).ToArray());
        report.Report((100,"Kurulum tamamlandı.")); return (exe,shortcutCreated,firewall);
    }
    static void GrantUsersModify(string folder)
    {
        try
        {
            // S-1-5-32-545 is the well-known SID of the built-in Users group. (OI)(CI)M grants
            // Modify that new files and subfolders inherit. /T applies it to existing contents, /C
            // keeps going past errors and /Q suppresses output.
            var psi=new ProcessStartInfo("icacls.exe",$"\"{folder}\" /grant *S-1-5-32-545:(OI)(CI)M /T /C /Q")
            {UseShellExecute=false,CreateNoWindow=true};
            // Waits up to 20 seconds. A failure or timeout is ignored and the install continues.
            using var p=Process.Start(psi); p?.WaitForExit(20000);
        }
        catch {}
    }
    /// <summary>
    /// Writes a batch file that stops the running program, copies the last snapshot back over the
    /// install folder and restarts it with --emergency-recovery.
    /// </summary>
    static void CreateEmergencyRecoveryLauncher(string target)
    {
        // Must match the folder that EnsureInitialRecoverySnapshot fills.
        const string snapshot=@"C:\GALRELIX RESTORAN YEDEK\SON_CALISAN\PROGRAM";
        var path=Path.Combine(target,"ACIL KURTARMA.cmd");
        var lines=new[]{"@echo off","chcp 65001 >nul","title GALRELIX RESTORAN - ACIL KURTARMA","setlocal",
            "set \"APPDIR="+target+"\"","set \"SNAP="+snapshot+"\"",
            "echo.","echo ================================================","echo   GALRELIX RESTORAN - ACIL KURTARMA","echo ================================================",
            "echo Program kapatiliyor ve son calisan surum geri yukleniyor...","taskkill /IM GALRELIX_RESTORAN.exe /F >nul 2>&1","timeout /t 2 /nobreak >nul",
            "if not exist \"%SNAP%\\GALRELIX_RESTORAN.exe\" (","  echo HATA: Son calisan program kopyasi bulunamadi.","  echo Once GALRELIX programini en az bir kez basariyla calistirin.","  pause","  exit /b 2",")",
            "robocopy \"%SNAP%\" \"%APPDIR%\" /E /R:2 /W:1 /COPY:DAT /NFL /NDL /NJH /NJS >nul","if errorlevel 8 (","  echo HATA: Program dosyalari geri yuklenemedi.","  pause","  exit /b 3",")",
            "echo Son calisan program surumu yuklendi. Veriler kontrol ediliyor...","start \"\" \"%APPDIR%\\GALRELIX_RESTORAN.exe\" --emergency-recovery","exit /b 0"};
        // Written without a byte order mark, so cmd does not read stray bytes in front of "@echo
        // off". chcp 65001 in the script switches the console to UTF-8.
        File.WriteAllLines(path,lines,new System.Text.UTF8Encoding(false));
    }
    /// <summary>
    /// Makes a one-time copy of the installed folder into the snapshot folder. If a snapshot exe
    /// already exists, it is left alone. Failures on single files or on the whole copy are
    /// swallowed.
    /// </summary>
    static void EnsureInitialRecoverySnapshot(string target)
    {
        try
        {
            const string snap=@"C:\GALRELIX RESTORAN YEDEK\SON_CALISAN\PROGRAM";
            if(File.Exists(Path.Combine(snap,"GALRELIX_RESTORAN.exe"))) return; Directory.CreateDirectory(snap);
            var root=Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
            foreach(var file in Directory.GetFiles(target,"*",SearchOption.AllDirectories))
            {
                // Skips any file that does not resolve under root. rel then starts directly after
                // the separator, which root always ends with.
                var full=Path.GetFullPath(file); if(!full.StartsWith(root,StringComparison.OrdinalIgnoreCase)) continue;
                var rel=full.Substring(root.Length); if(rel.Equals("ACIL KURTARMA.cmd",StringComparison.OrdinalIgnoreCase)) continue;
                var dest=Path.Combine(snap,rel); Directory.CreateDirectory(Path.GetDirectoryName(dest)!); try{File.Copy(full,dest,true);}catch{}
            }
        }catch{}
    }
    /// <summary>
    /// Checks for the Visual C++ 2010 and 2013 runtime DLLs. The 32-bit ones are looked up in
    /// SysWOW64 on a 64-bit OS and in System32 otherwise. The 64-bit 2013 DLLs are looked up in
    /// System32. Each missing pair triggers its embedded installer.
    /// </summary>
    static List<string> InstallPrerequisites(IProgress<(int Value,string Message)> report)
    {
        var missing=new List<string>();
        var windows=Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var x86dir=Environment.Is64BitOperatingSystem?Path.Combine(windows,"SysWOW64"):Path.Combine(windows,"System32");
        if(!File.Exists(Path.Combine(x86dir,"msvcr100.dll"))||!File.Exists(Path.Combine(x86dir,"msvcp100.dll")))
        { report.Report((5,"Microsoft VC++ 2010 x86 hazırlanıyor...")); InstallEmbeddedIfAvailable("VC2010_X86","VC++ 2010 x86","vcredist_2010_x86.exe","/q /norestart",missing); }
        if(!File.Exists(Path.Combine(x86dir,"msvcr120.dll"))||!File.Exists(Path.Combine(x86dir,"msvcp120.dll")))
        { report.Report((12,"Microsoft VC++ 2013 x86 hazırlanıyor...")); InstallEmbeddedIfAvailable("VC2013_X86","VC++ 2013 x86","vcredist_2013_x86.exe","/install /quiet /norestart",missing); }
        if(Environment.Is64BitOperatingSystem)
        {
            var sys=Path.Combine(windows,"System32");
            if(!File.Exists(Path.Combine(sys,"msvcr120.dll"))||!File.Exists(Path.Combine(sys,"msvcp120.dll")))
            { report.Report((19,"Microsoft VC++ 2013 x64 hazırlanıyor...")); InstallEmbeddedIfAvailable("VC2013_X64","VC++ 2013 x64","vcredist_2013_x64.exe","/install /quiet /norestart",missing); }
        }
        // An empty list means every runtime is present or was installed. Otherwise it holds the
        // names of the packages not embedded in this setup.
        report.Report((24,missing.Count==0?"GMP3 çalışma bileşenleri hazır.":"GMP3 onkosul eksikleri var; kurulumda acik onay istenecek.")); return missing;
    }
    static void InstallEmbeddedIfAvailable(string resourceName,string friendlyName,string fileName,string arguments,List<string> missing)
    {
        // A resource that is absent is recorded as missing rather than treated as an error. Only
        // embedded installers are run.
        if(typeof(Program).Assembly.GetManifestResourceInfo(resourceName)==null){missing.Add(friendlyName);return;}
        RunEmbeddedInstaller(resourceName,fileName,arguments);
    }
    static void RunEmbeddedInstaller(string resourceName,string fileName,string arguments)
    {
        // A fresh GUID-named temp folder per run keeps parallel or leftover runs apart. The
        // finally block deletes it.
        var tempDir=Path.Combine(Path.GetTempPath(),"GALRELIX_RESTORAN_SETUP_"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(tempDir);
        var exePath=Path.Combine(tempDir,fileName);
        try {
            using var stream=typeof(Program).Assembly.GetManifestResourceStream(resourceName)??throw new IOException(resourceName+" kurulum bileşeni Setup içinde bulunamadı.");
            using (var f=File.Create(exePath)) stream.CopyTo(f);
            var psi=new ProcessStartInfo(exePath,arguments){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=tempDir};
            using var process=Process.Start(psi)??throw new IOException(fileName+" başlatılamadı.");
            process.WaitForExit();
            // Exit codes 0, 1638 and 3010 count as success. Any other code throws, and the
            // exception travels up to InstallAsync.
            if(process.ExitCode!=0&&process.ExitCode!=1638&&process.ExitCode!=3010) throw new IOException(fileName+" kurulumu tamamlanamadı. Kod: "+process.ExitCode);
        } finally { try { Directory.Delete(tempDir,true); } catch {} }
    }
    static bool ConfigureLanFirewall(string target,string exe)
    {
        var log=Path.Combine(target,"GALRELIX_AG_IZINLERI_LOG.txt"); string? temp=null;
        try
        {
            using var stream=typeof(Program).Assembly.GetManifestResourceStream("GALRELIX.FirewallScript")??throw new IOException("GALRELIX firewall kurulum dosyasi pakette eksik.");
            temp=Path.Combine(Path.GetTempPath(),"GALRELIX_FW_"+Guid.NewGuid().ToString("N")+".ps1");
            using(var f=File.Create(temp)) stream.CopyTo(f);
            // Output is redirected, so both streams are drained asynchronously below. Reading them
            // before waiting keeps a full pipe from blocking the script.
            var psi=new ProcessStartInfo("powershell.exe"){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
            psi.ArgumentList.Add("-NoProfile");psi.ArgumentList.Add("-NonInteractive");psi.ArgumentList.Add("-ExecutionPolicy");psi.ArgumentList.Add("Bypass");psi.ArgumentList.Add("-File");psi.ArgumentList.Add(temp);psi.ArgumentList.Add("-ExePath");psi.ArgumentList.Add(exe);
            using var process=Process.Start(psi)??throw new IOException("Windows Firewall komutu baslatilamadi.");
            var outTask=process.StandardOutput.ReadToEndAsync(); var errTask=process.StandardError.ReadToEndAsync();
            // On timeout, Kill(true) ends the whole process tree and the TimeoutException is
            // logged by the catch below.
            if(!process.WaitForExit(60000)) { try{process.Kill(true);}catch{} throw new TimeoutException("Firewall ayarlari 60 saniyede tamamlanamadi."); }
            var output=outTask.GetAwaiter().GetResult(); var error=errTask.GetAwaiter().GetResult();
            // The log is written on every completed run, and success depends only on the script's
            // exit code.
            File.WriteAllText(log,$"GALRELIX LAN - {DateTime.Now}{Environment.NewLine}{output}{Environment.NewLine}{error}",System.Text.Encoding.UTF8);
            return process.ExitCode==0;
        }
        catch(Exception ex)
        {
            try{File.WriteAllText(log,"GALRELIX LAN izinleri tamamlanamadi: "+ex,System.Text.Encoding.UTF8);}catch{}
            return false;
        }
        finally { if(temp!=null) try{File.Delete(temp);}catch{} }
    }
    static void InstallConnectionRepairTools(string target)
    {
        // The same firewall script resource is also run from a temp copy by ConfigureLanFirewall.
        // Here it is stored in the program folder.
        foreach (var item in new[]{("GALRELIX.FirewallScript","GALRELIX_FIREWALL.ps1"),("GALRELIX.ConnectionRepairScript","GALRELIX_BAGLANTI_ONAR.ps1"),("GALRELIX.GeneralRepairScript","GALRELIX_SISTEM_ONAR.ps1")})
        {
            using var stream=typeof(Program).Assembly.GetManifestResourceStream(item.Item1)??throw new IOException("GALRELIX onarım kaynağı bulunamadı: "+item.Item1);
            // The temp-then-move write leaves the previous script untouched if the copy fails.
            var path=Path.Combine(target,item.Item2); var tmp=path+".galrelix_new";
            using (var file=File.Create(tmp)) stream.CopyTo(file);
            File.Move(tmp,path,true);
        }
    }
    static bool CreateConnectionRepairLauncher(string target)
    {
        try
        {
            var path=Path.Combine(target,"GALRELIX BAGLANTI ONAR.cmd");
            // %~dp0 expands to the batch file's own folder with a trailing backslash, so the
            // launcher finds its script and exe wherever the folder is.
            var content="@echo off\r\nsetlocal\r\npowershell.exe -NoProfile -ExecutionPolicy Bypass -File \"%~dp0GALRELIX_BAGLANTI_ONAR.ps1\" -ExePath \"%~dp0GALRELIX_RESTORAN.exe\"\r\nexit /b %ERRORLEVEL%\r\n";
            File.WriteAllText(path,content,new System.Text.UTF8Encoding(false));
            return File.Exists(path);
        }catch{return false;}
    }
    static void RemoveOldRepairDesktopShortcuts()
    {
        string[] names={"GALRELIX BAGLANTI ONAR.lnk","GALRELIX BAGLANTI ONAR.url","GALRELIX BAĞLANTI ONAR.lnk","GALRELIX BAĞLANTI ONAR.url","GALRELIX GUNCELLE ONAR.lnk","GALRELIX GUNCELLE ONAR.url","GALRELIX GÜNCELLE ONAR.lnk","GALRELIX GÜNCELLE ONAR.url","GALRELIX SISTEM ONAR.lnk","GALRELIX SISTEM ONAR.url"};
        // Covers the public desktop, the user's desktop and profile\Desktop. Case-insensitive
        // Distinct drops a folder that appears twice. Each delete failure is ignored.
        foreach(var dir in new[]{Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Desktop")}.Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
            foreach(var name in names) try{var p=Path.Combine(dir,name);if(File.Exists(p))File.Delete(p);}catch{}
    }
    /// <summary>
    /// Tries each desktop in turn and returns true at the first one that gets a .lnk, or else a
    /// .url. It returns false only when both attempts fail on every desktop.
    /// </summary>
    static bool CreateDesktopShortcut(string exe,string target)
    {
        // Wraps a value as a PowerShell single-quoted literal by doubling inner quotes, so O'Neil
        // becomes 'O''Neil'.
        static string QuotePs(string value) => "'" + value.Replace("'", "''") + "'";
        foreach(var desktop in new[]{Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Desktop")}.Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                Directory.CreateDirectory(desktop);
                var link=Path.Combine(desktop,"GALRELIX RESTORAN.lnk");
                var script=
                    "$ErrorActionPreference='Stop';" +
                    "$s=(New-Object -ComObject WScript.Shell).CreateShortcut(" + QuotePs(link) + ");" +
                    "$s.TargetPath=" + QuotePs(exe) + ";" +
                    "$s.WorkingDirectory=" + QuotePs(target) + ";" +
                    "$s.IconLocation=" + QuotePs(exe + ",0") + ";" +
                    "$s.Save()";
                // -EncodedCommand expects Base64 of UTF-16LE text, and Encoding.Unicode is
                // UTF-16LE. This avoids quoting the script on the command line.
                var encoded=Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
                var psi=new ProcessStartInfo("powershell.exe","-NoProfile -NonInteractive -EncodedCommand "+encoded){UseShellExecute=false,CreateNoWindow=true};
                // Success needs the process to start, to exit with 0 within 15 seconds and to
                // leave the .lnk on disk.
                using var process=Process.Start(psi); if(process!=null&&process.WaitForExit(15000)&&process.ExitCode==0&&File.Exists(link))
                {
                    // Removes a .url fallback that an earlier run may have left, so only one
                    // shortcut remains.
                    try{File.Delete(Path.Combine(desktop,"GALRELIX RESTORAN.url"));}catch{}
                    return true;
                }
            }
            catch { }
            try
            {
                var url=Path.Combine(desktop,"GALRELIX RESTORAN.url");
                File.WriteAllText(url,$"[InternetShortcut]\r\nURL={new Uri(exe).AbsoluteUri}\r\nIconFile={exe}\r\nIconIndex=0\r\n");
                if(File.Exists(url)) return true;
            }
            catch { }
        }
        return false;
    }
    /// <summary>
    /// Creates an empty profile folder named with a new GUID under local app data and writes that
    /// GUID to the pointer file. Runs on the UI thread after extraction.
    /// </summary>
    static void CreateFreshCustomerProfile()
    {
        var localAppData=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var id=Guid.NewGuid().ToString("N"); Directory.CreateDirectory(Path.Combine(localAppData,"BRATEDOR_MUSTERI_"+id));
        var ptr=Path.Combine(localAppData,"BRATEDOR_ACTIVE_PROFILE.txt");
        // Writes to a side file and moves it over the pointer, so a reader sees either the old id
        // or the new one.
        var tmp=ptr+".new"; File.WriteAllText(tmp,id); File.Move(tmp,ptr,true);
    }
    static void StartProgram(string exe)
    {
        try
        {
            // Shell execute with the exe's own folder as the working directory. A launch failure
            // is only shown as a message, and the form still closes.
            var psi=new ProcessStartInfo(exe){WorkingDirectory=Path.GetDirectoryName(exe)!,UseShellExecute=true};
            Process.Start(psi);
        }
        catch(Exception ex) { MessageBox.Show("Program otomatik açılamadı: "+ex.Message); }
    }
}
