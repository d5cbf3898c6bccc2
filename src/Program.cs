/*
 * Runs a small web service on the loopback address that lets pages from a fixed set of origins
 * find smart-card tokens and sign text with them. Startup sets up CORS and Kestrel and sizes the
 * console, then builds the app and maps three endpoints, shows a desktop notification, and blocks
 * in Run. The list and sign endpoints both depend on GetSystemDriverPaths: list reports each
 * token's driver path and slot id, and sign accepts only a path that a fresh scan returns again,
 * then finds the slot by id. Each request loads its own PKCS#11 library instance and disposes it
 * before returning; the instances share one native module, so they are used one at a time.
 */
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.Common;

/// <summary>
/// Body of a sign call, read with ASP.NET Core's web JSON defaults, so camelCase keys such as
/// driverPath and slotId bind here; both are meant to be values from an earlier list response.
/// </summary>
public record SignRequest(string Challenge, string DriverPath, ulong SlotId, string Pin);

class Program
{
    // Disposing a library instance finalizes the driver module that all instances in this process
    // share, so list and sign hold this lock while they use one.
    static readonly object Pkcs11Lock = new object();

    static void Main(string[] args)
    {
        // Pkcs11Interop imports dlopen from "libdl", but glibc 2.34 and later ship only
        // libdl.so.2, so on Linux that name is mapped before any driver library is loaded.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            NativeLibrary.SetDllImportResolver(typeof(Pkcs11InteropFactories).Assembly, (name, assembly, searchPath) =>
                name == "libdl" ? NativeLibrary.Load("libdl.so.2", assembly, searchPath) : IntPtr.Zero);

        var builder = WebApplication.CreateSlimBuilder(args);

        // Only the three listed origins get CORS headers, and the policy applies only because
        // UseCors below uses the same name.
        builder.Services.AddCors(options =>
        {
            options.AddPolicy("DalsatraPolicy", policy =>
            {
                policy.WithOrigins("https://sms.portal.example", "https://websms.portal.example", "http://localhost:2203")
                      .AllowAnyHeader().AllowAnyMethod();
            });
        });

        builder.WebHost.ConfigureKestrel(options =>
        {
            // Binding to loopback keeps the port unreachable from other machines; portal pages on
            // this computer reach it through this fixed port.
            options.Listen(System.Net.IPAddress.Loopback, 58580);
        });

        // Konsol penceresi görünüm ayarları
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            Console.CursorVisible = false;
            // The window is shrunk before the buffer because a buffer smaller than the current
            // window throws; for example, a 120-column window cannot take a 60-column buffer until
            // the window is made 60 wide.
            Console.SetWindowSize(60, 20);
            Console.SetBufferSize(60, 20);
            
            // Pencere boyutlandırma ve büyütme seçeneklerini devre dışı bırakma
            DisableWindowResizing();
        }

        var app = builder.Build();
        // Must run after Build and before Run so that every mapped endpoint passes through the
        // CORS check.
        app.UseCors("DalsatraPolicy");

        Console.Clear();
        Console.WriteLine("========================================");
        Console.WriteLine("    DALSATRA BRIRENIX SYLANIX IMZA SERVISI");
        Console.WriteLine("========================================");
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.WriteLine("\n[DURUM] Servis Hazır. Lütfen web sitesinden");
        Console.WriteLine("        İşlemlere Devam Edebilirsiniz...");
        Console.ResetColor();

        // Lets the page check that the helper is running before it calls list or sign.
        app.MapGet("/api/health", () => Results.Ok(new { status = "active", os = RuntimeInformation.OSDescription }));

        // Sistemdeki sürücü kütüphanelerini tarayıp takılı kartları listeleyen uç nokta
        app.MapGet("/api/list", () =>
        {
            try
            {
                var paths = GetSystemDriverPaths();
                var devices = new List<object>();

                // One factory set serves every library load in this request.
                var factories = new Pkcs11InteropFactories();
                foreach (var path in paths)
                {
                    // Because this try sits inside the loop, a failing library costs only its own
                    // tokens, and devices from earlier paths stay in the result.
                    try
                    {
                        // Each library is disposed right after its slots are read, so no driver
                        // stays loaded between requests.
                        lock (Pkcs11Lock)
                        using (var library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, path, AppType.MultiThreaded))
                        {
                            // WithTokenPresent skips empty readers, so only inserted cards are
                            // listed.
                            var slots = library.GetSlotList(SlotsType.WithTokenPresent);
                            foreach (var slot in slots)
                            {
                                var tokenInfo = slot.GetTokenInfo();
                                // PKCS#11 token labels are fixed-width and space-padded, so
                                // "MyCard" arrives as 32 characters until Trim runs; slotId is the
                                // number that sign later matches.
                                devices.Add(new { label = tokenInfo.Label.Trim(), slotId = slot.SlotId, driverPath = path });
                            }
                        }
                    }
                    catch
                    {
                        // Bozuk veya yanıt vermeyen kütüphaneler sessizce atlanır, API çökmez
                    }
                }

                return Results.Ok(new { success = true, data = devices });
            }
            catch (Exception ex)
            {
                // Reached only for errors outside the per-library loop, such as a failure in the
                // scan itself.
                return Results.Json(new { success = false, message = ex.Message }, statusCode: 500);
            }
        });

        app.MapPost("/api/sign", async (HttpContext context) =>
        {
            var req = await context.Request.ReadFromJsonAsync<SignRequest>();
            // A JSON body of literal null gives a null request and a 400.
            if (req == null) return Results.BadRequest("Geçersiz istek");

            // Yalnızca sistemde taranan bilinen sürücü kütüphaneleri yüklenir
            if (string.IsNullOrEmpty(req.DriverPath) || !GetSystemDriverPaths().Contains(req.DriverPath, StringComparer.Ordinal))
                return Results.BadRequest("Geçersiz istek");

            try
            {
                Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
                lock (Pkcs11Lock)
                using (IPkcs11Library library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, req.DriverPath, AppType.MultiThreaded))
                {
                    // If the card was removed between list and sign, no slot matches the id and
                    // the call returns 404.
                    var slot = library.GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault(s => s.SlotId == req.SlotId);
                    if (slot == null) return Results.NotFound("Kart bulunamadı");

                    // A read-only session is enough because signing creates and changes no objects
                    // on the token.
                    using (var session = slot.OpenSession(SessionType.ReadOnly))
                    {
                        // A null Pin is sent as an empty string; a rejected PIN throws, and the
                        // catch below turns it into a 500 with the driver's message.
                        session.Login(CKU.CKU_USER, req.Pin ?? "");

                        var privAttr = new List<IObjectAttribute> {
                            factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY)
                        };
                        // When the card holds several private keys, the first one the token
                        // returns is used.
                        var privKey = session.FindAllObjects(privAttr).FirstOrDefault() ?? throw new Exception("Özel anahtar bulunamadı.");

                        // A null Challenge makes GetBytes throw, which ends in the same 500 path.
                        byte[] dataBytes = System.Text.Encoding.UTF8.GetBytes(req.Challenge);
                        // With this mechanism the token hashes with SHA-256 and pads with PKCS#1
                        // v1.5, so the raw challenge bytes are passed rather than a digest.
                        var rsaMech = factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS);
                        byte[] signature = session.Sign(rsaMech, privKey, dataBytes);

                        // BAŞARILI İMZALMA GÖSTERGESİ
                        Console.ForegroundColor = ConsoleColor.Green;
                        // Printed before the certificate lookup, so a card without a certificate
                        // shows this line followed by the error line.
                        Console.WriteLine("\n[OK] Imzalama islemi basariyla tamamlandi.");
                        Console.ResetColor();

                        var certAttr = new List<IObjectAttribute> {
                            factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                            factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509),
                            // The certificate of the key pair that signed carries the key's CKA_ID.
                            factories.ObjectAttributeFactory.Create(CKA.CKA_ID, session.GetAttributeValue(privKey, new List<CKA> { CKA.CKA_ID })[0].GetValueAsByteArray())
                        };
                        var certObj = session.FindAllObjects(certAttr).FirstOrDefault() ?? throw new Exception("Kart ta sertifika bulunamadı.");
                        var certData = session.GetAttributeValue(certObj, new List<CKA> { CKA.CKA_VALUE });
                        // CKA_VALUE of an X.509 certificate object holds its DER encoding, which
                        // is returned as base64 below.
                        byte[] certBytes = certData[0].GetValueAsByteArray();

                        return Results.Ok(new { success = true, signature = Convert.ToBase64String(signature), certificate = Convert.ToBase64String(certBytes) });
                    }
                }
            }
            catch (Exception ex) 
            { 
                // HATA GÖSTERGESİ
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine($"\n[HATA] Imzalama sirasinda bir sorun olustu: {ex.Message}");
                Console.ResetColor();
                return Results.Json(new { success = false, message = ex.Message }, statusCode: 500); 
            }
        });

        // Called before Run because Run blocks until the host shuts down.
        SendGlobalNotification();
        app.Run();
    }

    static void DisableWindowResizing()
    {
        // Removing Size and Maximize from the console's system menu keeps the 60-by-20 layout set
        // in Main from being enlarged through that menu.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            IntPtr handle = GetConsoleWindow();
            IntPtr sysMenu = GetSystemMenu(handle, false);

            if (handle != IntPtr.Zero)
            {
                DeleteMenu(sysMenu, 0xF000 /* SC_SIZE */, 0x0);
                DeleteMenu(sysMenu, 0xF030 /* SC_MAXIMIZE */, 0x0);
            }
        }
    }

    /// <summary>
    /// These Win32 imports are used only by DisableWindowResizing.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern int DeleteMenu(IntPtr hMenu, int nPosition, int wFlags);

    [DllImport("user32.dll")]
    internal static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

    [DllImport("kernel32.dll", ExactSpelling = true)]
    internal static extern IntPtr GetConsoleWindow();

    // Bilinen Akıllı Kart Sürücülerini Hedefleyen Tarama Mantığı
    static List<string> GetSystemDriverPaths()
    {
        // Only exact file names in fixed directories are probed, so results come in directory
        // order, then name order, with no recursive search.
        var paths = new List<string>();
        
        // Akıllı kart sürücü dosya adları
        var targetNames = new[] { "akisp11", "nmsp11", "ePass2003", "etpkcs11", "asepkcs" };

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            string windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // A 32-bit process on 64-bit Windows sees System32 redirected, and Sysnative reaches
            // the real folder; for a 64-bit process Sysnative does not exist and File.Exists
            // returns false.
            string[] possibleDirs = { Path.Combine(windir, "System32"), Path.Combine(windir, "Sysnative") };
            
            foreach (var dir in possibleDirs)
            {
                foreach (var name in targetNames)
                {
                    string fullPath = Path.Combine(dir, name + ".dll"); // Sadece .dll dosyaları 
                    if (File.Exists(fullPath)) paths.Add(fullPath);
                }
            }
        }
        else
        {
            // Mac ve Linux Tarama Akışı
            string[] unixDirs = { "/usr/lib", "/usr/local/lib", "/Library/Frameworks" };
            string ext = RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? ".dylib" : ".so"; // Sadece .so / .dylib
            foreach (var dir in unixDirs)
            {
                foreach (var name in targetNames)
                {
                    // For example, etpkcs11 under /usr/lib on Linux becomes
                    // /usr/lib/libetpkcs11.so.
                    string fullPath = Path.Combine(dir, "lib" + name + ext);
                    if (File.Exists(fullPath)) paths.Add(fullPath);
                }
            }
        }
        // Distinct keeps the first occurrence and its order; sign compares ordinally, so a request
        // must repeat a path exactly as spelled here.
        return paths.Distinct().ToList();
    }

    // Tüm Sistemlerde Ekran Üzerine Bildirim Balonu Çıkaran Evrensel Metod
    static void SendGlobalNotification()
    {
        string title = "SylaNix";
        string bodyText = "Imza servisi aktif. Isleme web sitesinden devam edebilirsiniz.";

        // The notifier processes are started and not awaited, so startup goes on while the balloon
        // shows.
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Beeps through MessageBeep loaded with Add-Type, then shows a NotifyIcon balloon
                // with a 3000 ms timeout; title and body are spliced into the script text.
                string psCommand = $"$sig = '[DllImport(\"user32.dll\")] public static extern bool MessageBeep(uint uType);'; " +
                                   $"Add-Type -MemberDefinition $sig -Name 'Win32' -Namespace 'Native'; [Native.Win32]::MessageBeep(0); " +
                                   $"Add-Type -AssemblyName System.Windows.Forms; " +
                                   $"$notify = New-Object System.Windows.Forms.NotifyIcon; " +
                                   $"$notify.Icon = [System.Drawing.SystemIcons]::Information; " +
                                   $"$notify.Visible = $true; " +
                                   $"$notify.ShowBalloonTip(3000, '{title}', '{bodyText}', [System.Windows.Forms.ToolTipIcon]::Info);";
                
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "powershell",
                    ArgumentList = { "-NoProfile", "-ExecutionPolicy", "Bypass", "-Command", psCommand },
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                string appleScript = $"display notification \"{bodyText}\" with title \"{title}\"";
                // The script goes as one argument after -e, with title and body in double quotes;
                // no shell runs, so the argument list keeps it whole.
                System.Diagnostics.Process.Start("osascript", new[] { "-e", appleScript });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "notify-send",
                    Arguments = $"\"{title}\" \"{bodyText}\" -i dialog-information",
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
            }
        }
        catch (Exception ex)
        {
            // For example, if notify-send or osascript is not installed, Process.Start throws, the
            // error is logged, and the service still starts.
            Console.WriteLine("Bildirim sistemi hatasi: " + ex.Message);
        }
    }
}
