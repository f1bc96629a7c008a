/*
 * Drives a fiscal device through the InposExt SDK, loaded by reflection from an InposSdk folder
 * beside the program, and splits bills into per-VAT fiscal lines. Each public method that talks to
 * the device takes one shared lock and runs a core routine. That routine initializes the SDK
 * connection, reads the ECR and sale state, logs in when the ECR state text mentions Login, does
 * its work and then closes the connection. SDK methods are found by name and argument count and
 * run through Call, which converts arguments and copies by-ref outputs back into the caller's
 * array, so state and section reads pass an object array and read the results from it afterwards.
 * Results go back as a status flag plus newline-joined log text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace CYVATIX.Services
{
    /// <summary>
    /// The only mutable static state is the cached SDK assembly. Device sessions are serialized on
    /// SdkGate, while the bill-splitting helpers use no shared state.
    /// </summary>
    public static class InposOkcService
    {
        /// <summary>
        /// Each session starts with Close and Initialize and ends with Close on the same static
        /// SDK, so two sessions must not interleave. Every locking public method takes this gate
        /// before its core routine runs.
        /// </summary>
        private static readonly object SdkGate = new();
        /// <summary>
        /// Only checked for presence, by SdkStatus and TestCore. Only the managed InposExt.Net.dll
        /// is loaded directly.
        /// </summary>
        private static readonly string[] RequiredSdkFiles = { "InposExt.Net.dll", "inposext.dll", "QtCore4.dll", "QtNetwork4.dll", "libeay32.dll" };
        /// <summary>
        /// Set on the first successful ExtType call and never reset. If LoadFrom throws, it stays
        /// null, so the next call tries the load again.
        /// </summary>
        private static Assembly? sdkAssembly;

        /// <summary>
        /// Resolved against the application base directory, so the process working directory does
        /// not matter.
        /// </summary>
        private static string SdkDirectory => Path.Combine(AppContext.BaseDirectory, "InposSdk");

        /// <summary>
        /// Loads the SDK assembly once and returns its first type named InposExt. GetTypes or First
        /// throws if the assembly or the type cannot be loaded, and SendSaleCore and TestCore call
        /// this early so that such an error reaches their catch before any connection is attempted.
        /// </summary>
        private static Type ExtType()
        {
            sdkAssembly ??= Assembly.LoadFrom(Path.Combine(SdkDirectory, "InposExt.Net.dll"));
            return sdkAssembly.GetTypes().First(x => x.Name == "InposExt");
        }

        /// <summary>
        /// Matches on a case-insensitive name and the parameter count only. If two overloads share
        /// a name and a count, whichever GetMethods lists first is used. When nothing matches,
        /// MissingMethodException carries only the method name.
        /// </summary>
        private static MethodInfo FindMethod(string name, int argCount)
            => ExtType().GetMethods(BindingFlags.Public | BindingFlags.Static)
                  .FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                      && x.GetParameters().Length == argCount)
               ?? throw new MissingMethodException(name);

        /// <summary>
        /// By-ref parameters are unwrapped to their element type first. A null argument becomes the
        /// default of a value type (0 for an int), which gives output slots preset to null or 0 a
        /// valid starting value. Enums go through their underlying type. Everything else uses
        /// invariant-culture ChangeType, so the literal 700 fits whatever numeric width the SDK
        /// declares.
        /// </summary>
        private static object? ConvertArg(object? value, Type type)
        {
            if (type.IsByRef) type = type.GetElementType()!;
            if (value == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value)) return value;
            if (type.IsEnum) return Enum.ToObject(type, Convert.ChangeType(value, Enum.GetUnderlyingType(type)));
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts the arguments, invokes the static SDK method, then writes by-ref outputs back
        /// into args. The write-back is only visible when the caller passes its own object?[] (for
        /// example new object?[] { 700, 0, 0 } for EcrSaleState, read back through [1] and [2]).
        /// Inline arguments get a fresh params array, so their outputs are dropped. Exceptions
        /// thrown inside the SDK arrive wrapped by reflection, which is why every catch prefers
        /// ex.InnerException?.Message.
        /// </summary>
        private static object? Call(string name, params object?[] args)
        {
            var method = FindMethod(name, args.Length);
            var parameters = method.GetParameters();
            var converted = new object?[args.Length];
            for (int i = 0; i < args.Length; i++) converted[i] = ConvertArg(args[i], parameters[i].ParameterType);
            var result = method.Invoke(null, converted);
            // Invoke stores out and ref results in the converted array, so only those slots are
            // copied back to the caller.
            for (int i = 0; i < args.Length; i++)
                if (parameters[i].ParameterType.IsByRef) args[i] = converted[i];
            return result;
        }

        /// <summary>
        /// The loopback and any-address strings are accepted outright. Other addresses are compared
        /// as text against the unicast IPv4 addresses of every interface GetAllNetworkInterfaces
        /// returns. Because the match is textual, a form that parses but is not canonical, such as
        /// one with leading zeros, finds no match.
        /// </summary>
        private static bool IsLocalIpv4Address(string ip)
            => ip is "127.0.0.1" or "0.0.0.0"
               || NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
                   .Any(x => x.Address.AddressFamily == AddressFamily.InterNetwork && x.Address.ToString() == ip);

        /// <summary>
        /// Checks run in this order: missing files first, then the process bitness, then an actual
        /// load of the SDK. A 64-bit process reports the files as complete without trying the load,
        /// because the SDK needs x86. A load failure reports the inner exception message when one
        /// exists.
        /// </summary>
        public static string SdkStatus()
        {
            var missing = RequiredSdkFiles.Where(x => !File.Exists(Path.Combine(SdkDirectory, x))).ToArray();
            if (missing.Length > 0) return "EKSİK: " + string.Join(", ", missing);
            if (Environment.Is64BitProcess) return "SDK TAM • x86 GEREKLİ";
            try { ExtType(); return "SDK HAZIR • x86"; }
            catch (Exception ex) { return "SDK YÜKLEME HATASI: " + (ex.InnerException?.Message ?? ex.Message); }
        }

        /// <summary>
        /// Searches the SDK assembly case-insensitively and throws from First if no type matches.
        /// The device routines use it to create the item and totals objects that the SDK fills.
        /// </summary>
        private static Type SdkType(string name)
            => ExtType().Assembly.GetTypes().First(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Only public instance fields are set, and the value goes through ConvertArg, so a byte
        /// section number can fill a field of any numeric type. A missing field throws
        /// MissingFieldException with the type and field name.
        /// </summary>
        private static void SetField(object target, string name, object? value)
        {
            var f = target.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance)
                    ?? throw new MissingFieldException(target.GetType().Name, name);
            f.SetValue(target, ConvertArg(value, f.FieldType));
        }

        /// <summary>
        /// Converts the boxed SDK return value to an int status code using the invariant culture. A
        /// null value converts to 0.
        /// </summary>
        private static int Code(object? x)
            => Convert.ToInt32(x, CultureInfo.InvariantCulture);

        /// <summary>
        /// First closes any earlier session and ignores errors from that. It then calls Initialize
        /// every 150 ms for up to 20 s while the result is 2. The serial number is trimmed and
        /// uppercased, the IP is trimmed and the port is narrowed to ushort. For example, three
        /// results of 2 followed by 0 take about 450 ms of sleeping and return true.
        /// </summary>
        private static bool Init(OkcDevice d, List<string> logs)
        {
            int code = 2;
            try { Call("Close"); } catch { }

            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 20000)
            {
                code = Code(Call("Initialize", d.ApplicationNo, d.SerialNo.Trim().ToUpperInvariant(),
                    d.ListenIp.Trim(), (ushort)d.Port, 700));

                // The test reduces to code != 2: success and any other error code both end the
                // loop, and only 2 is retried.
                if (code == 0 || code != 2) break;
                Thread.Sleep(150);
            }

            // A result that is still 2 when the time runs out fails here too, and the last code is
            // logged.
            if (code != 0) { logs.Add("✕ INITIALIZE HATA: " + code); return false; }
            logs.Add("✓ İNPOS BAĞLANDI");
            return true;
        }

        /// <summary>
        /// Önceki Close/Initialize oturumunu kapatıp 200 ms aralıkla 2 sn içinde hazır/uyanık
        /// bağlantı kurulmaya çalışılır.
        /// </summary>
        private static bool WakeReady(OkcDevice d, List<string> logs)
        {
            // Within a 2 s budget, each round first tries a state read on the current connection
            // and returns as soon as it succeeds. Only when that read throws or gives a non-zero
            // code does the round close, re-initialize and read the state again.
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 2000)
            {
                try
                {
                    // A fresh array on each attempt keeps the outputs of a failed read from
                    // reaching the log line.
                    var stateArgs = new object?[] { 700, 0, 0 };
                    int stateCode = Code(Call("EcrSaleState", stateArgs));
                    if (stateCode == 0)
                    {
                        logs.Add($"✓ İNPOS HAZIR: ECR={stateArgs[1]} • SALE={stateArgs[2]}");
                        return true;
                    }
                }
                catch { /* DLL henüz uyanmadı → aynı bağlantı denemesi devam eder */ }

                // Closing first means the re-initialization always starts with no open session.
                try { Call("Close"); } catch { }
                try
                {
                    if (Code(Call("Initialize", d.ApplicationNo, d.SerialNo.Trim().ToUpperInvariant(),
                                  d.ListenIp.Trim(), (ushort)d.Port, 700)) == 0)
                    {
                        var stateArgs = new object?[] { 700, 0, 0 };
                        if (Code(Call("EcrSaleState", stateArgs)) == 0)
                        {
                            logs.Add($"✓ İNPOS UYANDI: ECR={stateArgs[1]} • SALE={stateArgs[2]}");
                            return true;
                        }
                    }
                }
                catch { /* 2 sn bütçesi içinde tekrar dene */ }

                // Each round's SDK calls add to the 200 ms pause, so fewer than ten rounds fit in
                // the budget.
                Thread.Sleep(200);
            }

            logs.Add("✕ İNPOS 2 sn içinde hazır/uyanık duruma gelmedi.");
            return false;
        }

        public static (bool ok, string log, List<OkcSectionInfo> sections) ReadSections(OkcDevice d)
        {
            lock (SdkGate)
                return ReadSectionsCore(d);
        }

        /// <summary>
        /// Requires an x86 process and a GMP3 connection type. It then initializes, reads the state
        /// (logging in if needed) and queries sections 1 through 8 one at a time. The finally block
        /// closes the session even after an early return, including returns made before Init, where
        /// any Close error is ignored.
        /// </summary>
        private static (bool ok, string log, List<OkcSectionInfo> sections) ReadSectionsCore(OkcDevice d)
        {
            var logs = new List<string>();
            var sections = new List<OkcSectionInfo>();

            try
            {
                if (Environment.Is64BitProcess)
                    return (false, "İNPOS SDK için x86 program gereklidir.", sections);
                if (!d.ConnectionType.Equals("GMP3", StringComparison.OrdinalIgnoreCase))
                    return (false, "Kısım okuma GMP3 bağlantısı gerektirir.", sections);

                if (!Init(d, logs))
                    return (false, string.Join("\n", logs), sections);

                // Slot 0 is the argument passed to the SDK, while slots 1 and 2 receive the ECR
                // and sale state through Call's write-back.
                var state = new object?[] { 1000, 0, 0 };
                int stateCode = Code(Call("EcrSaleState", state));
                if (stateCode != 0)
                    return (false, $"Cihaz durumu okunamadı: {stateCode}", sections);

                // The match is on the state's text. A null slot yields a null comparison, which is
                // not >= 0, so no login is attempted.
                if (state[1]?.ToString()?.IndexOf("Login", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // A failed login returns at once, while the finally block still closes the
                    // session.
                    int loginCode = Code(Call("Login", 1000));
                    if (loginCode != 0)
                        return (false, $"Cihaz girişi başarısız: {loginCode}", sections);
                }

                // A section read that returns non-zero is logged and skipped, so one bad section
                // does not stop the rest.
                for (int n = 1; n <= 8; n++)
                {
                    // A new item object is created for each section, so values from the previous
                    // section cannot carry over.
                    var item = Activator.CreateInstance(SdkType("InposEcrSaleItem"))!;
                    SetField(item, "section", (byte)n);
                    var args = new object?[] { 1000, item };
                    int code = Code(Call("SectionData", args));

                    if (code != 0)
                    {
                        logs.Add($"KISIM {n}: okuma hatası {code}");
                        continue;
                    }

                    // The result is read from args[1], where Call writes a by-ref output, rather
                    // than from the item object passed in.
                    var resultItem = args[1]!;
                    string name = Convert.ToString(resultItem.GetType().GetField("name")!.GetValue(resultItem)) ?? "";
                    // The multiplier field is divided by 100 to give the VAT rate: a raw 1800
                    // becomes 18 and is logged as %18.
                    decimal mul = Convert.ToDecimal(resultItem.GetType().GetField("multiplier")!.GetValue(resultItem)) / 100m;
                    logs.Add($"KISIM {n}: {name} • KDV %{mul:0.##}");

                    // A section with a blank name and a zero rate is logged but treated as
                    // undefined and left out of the result.
                    if (!string.IsNullOrWhiteSpace(name) || mul > 0)
                        sections.Add(new OkcSectionInfo { Number = n, Name = name, VatRate = mul });
                }

                // The call counts as successful only if at least one defined section was found.
                // The log ends with the number of sections read.
                return (sections.Count > 0, string.Join("\n", logs) + $"\n{sections.Count} tanımlı kısım okundu.", sections);
            }
            catch (Exception ex)
            {
                // Any sections collected before the exception are still returned, alongside the
                // false flag.
                return (false, ex.InnerException?.Message ?? ex.Message, sections);
            }
            finally
            {
                try { Call("Close"); } catch { }
            }
        }
        /// <summary>
        /// Does the same 1-to-8 section read as ReadSectionsCore, but silently and on a session
        /// that is already open. The caller must hold SdkGate and have initialized the connection.
        /// Per-section exceptions are swallowed, so an empty list means no section could be read or
        /// none is defined.
        /// </summary>
        private static List<OkcSectionInfo> ReadLiveSectionsFromOpenDevice()
        {
            var sections = new List<OkcSectionInfo>();
            for (int n = 1; n <= 8; n++)
            {
                try
                {
                    var item = Activator.CreateInstance(SdkType("InposEcrSaleItem"))!;
                    SetField(item, "section", (byte)n);
                    var args = new object?[] { 1000, item };
                    if (Code(Call("SectionData", args)) != 0) continue;
                    var row = args[1]!;
                    string name = Convert.ToString(row.GetType().GetField("name")!.GetValue(row)) ?? "";
                    decimal mul = Convert.ToDecimal(row.GetType().GetField("multiplier")!.GetValue(row), CultureInfo.InvariantCulture) / 100m;
                    if (!string.IsNullOrWhiteSpace(name) || mul > 0)
                        sections.Add(new OkcSectionInfo { Number = n, Name = name, VatRate = mul });
                }
                catch { }
            }
            return sections;
        }

        /// <summary>
        /// Builds one "id:price:qty:vat" token per line and joins them with |. For example, product
        /// 12 at 45.5 with quantity 2 and VAT 10 gives 12:45.50:2:10. The formatting follows the
        /// current culture, so under a comma-decimal culture the same line gives 12:45,50:2:10.
        /// </summary>
        private static string SaleFingerprint(IReadOnlyList<InposSaleLine> lines)
            => string.Join("|", lines.Select(x => $"{x.ProductId}:{x.UnitPrice:0.00}:{x.Quantity:0.###}:{x.VatRate:0.##}"));
        /// <summary>
        /// Drops lines with zero or negative quantity or a negative price, and clamps the target to
        /// the range 0 to the line total. If the target covers the full total to within 0.009, the
        /// filtered lines come back unchanged. Otherwise there is one line per VAT rate, each with
        /// quantity 1, whose prices share the target in proportion to each rate's subtotal. The
        /// last rate takes the remainder, so the cents add up exactly.
        /// </summary>
        public static List<InposSaleLine> BuildFiscalLinesForAmount(
            IReadOnlyList<InposSaleLine> source,
            decimal targetAmount)
        {
            var cleanLines = source.Where(x => x.Quantity > 0 && x.UnitPrice >= 0).ToList();
            decimal sourceTotal = cleanLines.Sum(x => x.UnitPrice * x.Quantity);
            // The clamp means a target of 150 on a total of 100 becomes 100, and -5 becomes 0.
            targetAmount = Math.Min(sourceTotal, Math.Max(0m, targetAmount));

            // Rounds away from zero, so 12.345 becomes 1235 cents.
            long targetCents = (long)Math.Round(targetAmount * 100m, MidpointRounding.AwayFromZero);
            if (targetCents <= 0 || sourceTotal <= 0)
                return new List<InposSaleLine>();

            // Tam tahsilatta orijinal satır ve miktarları korunur.
            if (Math.Abs(sourceTotal - targetAmount) <= 0.009m)
                return cleanLines;

            // Kısmi ödemede ayrı kapanış fişi üretilir; KDV oranları korunur.
            var vatBuckets = cleanLines
                .GroupBy(x => x.VatRate)
                .Select(g => new
                {
                    Vat = g.Key,
                    Total = g.Sum(x => x.UnitPrice * x.Quantity),
                    ProductId = g.First().ProductId
                })
                .Where(x => x.Total > 0)
                .OrderBy(x => x.Vat)
                .ToList();

            // Rates whose lines are all free are dropped, so a bill made only of zero-priced lines
            // gives an empty result.
            if (vatBuckets.Count == 0)
                return new List<InposSaleLine>();

            var fiscal = new List<InposSaleLine>();
            long assignedCents = 0;

            for (int i = 0; i < vatBuckets.Count; i++)
            {
                var bucket = vatBuckets[i];
                long part;

                // The remainder goes to the highest VAT rate, because the buckets are sorted by
                // rate.
                if (i == vatBuckets.Count - 1)
                {
                    part = targetCents - assignedCents;
                }
                else
                {
                    // Worked example: a 100.00 bill made of 60.00 at VAT 10 and 40.00 at VAT 20,
                    // with a target of 25.00 (2500 cents). VAT 10 gets round(2500 × 0.6) = 1500
                    // cents, or 15.00. VAT 20 then takes 2500 − 1500 = 1000 cents, or 10.00.
                    part = (long)Math.Round(
                        targetCents * (bucket.Total / sourceTotal),
                        0,
                        MidpointRounding.AwayFromZero);
                    // Keeps a rounded share from exceeding the cents still unassigned or going
                    // below zero.
                    part = Math.Max(0, Math.Min(targetCents - assignedCents, part));
                }

                // A bucket with a zero share is skipped. For example, a 0.01 target split evenly
                // between two rates gives the first rate 1 cent (the 0.5 rounds away from zero),
                // the last rate gets 0, and only one line is produced.
                if (part <= 0) continue;

                assignedCents += part;
                decimal partAmount = part / 100m;
                // Each generated line uses the first product id in its bucket and a label built
                // from the VAT rate.
                fiscal.Add(new InposSaleLine(
                    bucket.ProductId,
                    $"KISMI ODEME KDV %{bucket.Vat:0.##}",
                    partAmount,
                    1,
                    bucket.Vat));
            }

            if (fiscal.Count == 0)
                return new List<InposSaleLine>();

            // A difference is left only when the target had digits below the cent. For example,
            // 10.004 rounds to 1000 cents and gives 10.00, leaving 0.004.
            decimal roundingLeft = targetAmount -
                fiscal.Sum(x => x.UnitPrice * x.Quantity);

            if (Math.Abs(roundingLeft) >= 0.001m)
            {
                var last = fiscal[^1];
                // The with expression makes an adjusted copy of the last line that absorbs the
                // sub-cent remainder, so the line prices sum back to targetAmount.
                fiscal[^1] = last with { UnitPrice = last.UnitPrice + roundingLeft };
            }

            return fiscal;
        }
        /// <summary>
        /// Treats a null source as empty. The paid amount is clamped to the range 0 to the total,
        /// and whatever is left becomes pending. Each side is built separately from the same
        /// source, and an amount of 0.009 or less gets an empty list. For example, a 100.00 bill
        /// with 30.00 paid gives 30.00 paid and 70.00 pending, each split across the VAT rates.
        /// With a null or empty source both amounts are zero, so BuildFiscalLinesForAmount is never
        /// called.
        /// </summary>
        public static InposPaymentCollections SplitPaymentCollections(
            IReadOnlyList<InposSaleLine> source,
            decimal paidAmount)
        {
            var cleanLines = (source ?? Array.Empty<InposSaleLine>())
                .Where(x => x.Quantity > 0 && x.UnitPrice >= 0)
                .ToList();

            decimal sourceTotal = cleanLines.Sum(x => x.UnitPrice * x.Quantity);
            decimal posCollection = Math.Min(sourceTotal, Math.Max(0m, paidAmount));
            decimal pendingFiscal = Math.Max(0m, sourceTotal - posCollection);

            var posLines = posCollection > 0.009m
                ? BuildFiscalLinesForAmount(source, posCollection)
                : new List<InposSaleLine>();

            var pendingLines = pendingFiscal > 0.009m
                ? BuildFiscalLinesForAmount(source, pendingFiscal)
                : new List<InposSaleLine>();

            return new InposPaymentCollections(
                posLines,
                pendingLines,
                posCollection,
                pendingFiscal);
        }

        /// <summary>
        /// Charges the full sum of the given lines.
        /// </summary>
        public static InposSaleResult SendSale(OkcDevice d, IReadOnlyList<InposSaleLine> lines, string paymentType)
            => SendSale(d, lines, paymentType, lines.Sum(x => x.UnitPrice * x.Quantity));

        public static InposSaleResult SendSale(OkcDevice d, IReadOnlyList<InposSaleLine> lines, string paymentType, decimal paymentAmount)
        {
            lock (SdkGate)
                return SendSaleCore(d, lines, paymentType, paymentAmount);
        }

        /// <summary>
        /// Runs one sale in this order: validate, load and initialize, read the state, log in,
        /// refuse unless the sale state is Idle, build and cross-check the fiscal lines, map each
        /// VAT rate to a live section, then StartSale, AddSaleItem for each line, AddPayment, and
        /// polling until the sale is confirmed. Every failure after StartSale cancels the sale. The
        /// two flags decide whether the catch block cancels too.
        /// </summary>
        private static InposSaleResult SendSaleCore(OkcDevice d, IReadOnlyList<InposSaleLine> lines, string paymentType, decimal paymentAmount)
        {
            var logs = new List<string>();
            bool saleStarted = false;
            bool paymentSent = false;

            try
            {
                if (lines == null || lines.Count == 0)
                    return new InposSaleResult(false, "İNPOS'a gönderilecek ürün yok.");
                if (Environment.Is64BitProcess)
                    return new InposSaleResult(false, "İNPOS SDK için program x86 çalışmalıdır.");

                // Loads the SDK up front, so a load failure reaches the catch before any
                // connection is attempted.
                ExtType();
                if (!Init(d, logs))
                    return new InposSaleResult(false, string.Join("\n", logs));

                var beforeState = new object?[] { 700, 0, 0 };
                int beforeStateCode = Code(Call("EcrSaleState", beforeState));
                if (beforeStateCode != 0)
                    return new InposSaleResult(false, string.Join("\n", logs) + $"\nİNPOS durum okunamadı: {beforeStateCode}");

                logs.Add($"BAŞLANGIÇ: ECR={beforeState[1]} • SALE={beforeState[2]}");

                if (beforeState[1]?.ToString()?.IndexOf("Login", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // A failed login returns before a sale exists, so the finally block only
                    // closes the session.
                    int loginCode = Code(Call("Login", 700));
                    if (loginCode != 0)
                        return new InposSaleResult(false, "İNPOS LOGIN HATA: " + loginCode);
                    Thread.Sleep(300);
                }

                // This text is the state read before the sale starts.
                string saleStateText = beforeState[2]?.ToString() ?? "";

                // ÇİFT SATIŞ / ÇİFT TAHSİLAT KORUMASI:
                // Önceki ödeme İNPOS üzerinde hâlâ açıksa yeni mali işlem başlatılmaz.
                if (saleStateText.IndexOf("Idle", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // Returns before StartSale, so nothing is cancelled. The state text is passed
                    // back as the third value.
                    return new InposSaleResult(
                        false,
                        "İNPOS üzerinde önceki satış işlemi açık. Cihazdaki mevcut işlemi tamamlayın veya iptal edin. GALRELIX yeni tahsilat başlatmadı. Durum: " + saleStateText,
                        saleStateText);
                }

                decimal itemsTotal = lines.Sum(x => x.UnitPrice * x.Quantity);
                // Clamps the requested amount to the range 0 to the sum of the raw lines. For
                // example, 250 requested on a 200 bill becomes 200.
                paymentAmount = Math.Min(itemsTotal, Math.Max(0m, paymentAmount));

                if (paymentAmount <= 0m)
                    return new InposSaleResult(false, "İNPOS ödeme tutarı geçersiz.");

                // Normal tahsilat: tam masa tutarı.
                // Kısmi tahsilat: yalnızca tahsil edilen pay için ayrı mali satış.
                var itemized = BuildFiscalLinesForAmount(lines, paymentAmount);
                // An empty basket here means there was nothing left to charge after filtering and
                // rounding.
                if (itemized.Count == 0)
                    return new InposSaleResult(false, "İNPOS mali ödeme sepeti oluşturulamadı.");

                decimal itemizedTotal = itemized.Sum(x => x.UnitPrice * x.Quantity);
                // Cross-checks the built basket against the amount to charge. A gap of more than
                // 0.009 stops the sale before anything is sent to the device.
                if (Math.Abs(itemizedTotal - paymentAmount) > 0.009m)
                    return new InposSaleResult(false,
                        $"İNPOS kısmi ödeme güvenlik kontrolü başarısız. Seçilen {paymentAmount:N2} TL / mali sepet {itemizedTotal:N2} TL.");

                // KISIM eşleşmesi ürün eklemeden hemen önce cihazdan yeniden okunur; KDV'ye özel KISIM bulunamazsa
                // masa yanlış KISIM ile kapatılmadan işlem güvenli şekilde durdurulur.
                var liveSections = ReadLiveSectionsFromOpenDevice();
                // Sections are read again on the open session just before use. An empty list stops
                // the sale before StartSale.
                if (liveSections.Count == 0)
                    return new InposSaleResult(false, "İNPOS KDV/KISIM bilgileri cihazdan okunamadı. Satış başlatılmadı.");

                // Each distinct VAT rate in the basket is mapped to the first live section with an
                // equal decimal rate. Sections are read in order 1 to 8, so the lowest-numbered
                // section wins when two share a rate. Decimal equality ignores scale, so 18
                // matches 18.00.
                var vatToSection = new Dictionary<decimal, int>();
                foreach (var vat in itemized.Select(x => x.VatRate).Distinct())
                {
                    var bySection = liveSections.FirstOrDefault(x => x.VatRate == vat);
                    if (bySection == null)
                        return new InposSaleResult(
                            false,
                            $"İNPOS cihazında KDV %{vat:0.##} için uygun KISIM bulunamadı. Satış başlatılmadı. Cihaz kısımları: " +
                            string.Join(" | ", liveSections.Select(x => x.Label)));
                    vatToSection[vat] = bySection.Number;
                }

                // From this call on, every failure path must call CancelSale to close the open
                // sale on the device.
                int start = Code(Call("StartSale", 700));
                if (start != 0)
                    return new InposSaleResult(false, string.Join("\n", logs) + $"\nİNPOS SATIŞ BAŞLATMA HATA: {start} • ECR={beforeState[1]} • SALE={beforeState[2]}");

                saleStarted = true;
                logs.Add("SATIŞ BAŞLATILDI");

                foreach (var l in itemized)
                {
                    // Repeats the basket filter, since kept lines already have a positive quantity
                    // and a non-negative price.
                    if (l.Quantity <= 0 || l.UnitPrice < 0) continue;

                    var item = Activator.CreateInstance(SdkType("InposEcrSaleItem"))!;
                    // Names longer than 40 characters are cut to their first 40. A null name gets
                    // a fixed default label.
                    SetField(item, "name", (l.Name ?? "ÜRÜN").Length <= 40 ? l.Name ?? "ÜRÜN" : (l.Name ?? "ÜRÜN").Substring(0, 40));
                    // The price goes in as cents and the quantity in thousandths. For example,
                    // 12.345 becomes 1235, and a quantity of 1.5 becomes a multiplier of 1500.
                    SetField(item, "unitPrice", (ulong)Math.Round(l.UnitPrice * 100m, MidpointRounding.AwayFromZero));
                    SetField(item, "multiplier", (uint)Math.Round(l.Quantity * 1000m, MidpointRounding.AwayFromZero));
                    SetField(item, "discountRate", (ushort)0);
                    SetField(item, "discountAmount", (ulong)0);

                    // A missing mapping gives 0, which fails the range check below, so the open
                    // sale is cancelled.
                    int section = vatToSection.TryGetValue(l.VatRate, out var resolvedSection) ? resolvedSection : 0;
                    if (section < 1 || section > 8)
                    {
                        try { Call("CancelSale", 700); } catch { }
                        return new InposSaleResult(false,
                            $"KDV %{l.VatRate:0.##} için cihazda gerçek KISIM eşleşmesi bulunamadı. Masa kapatılmadı.");
                    }

                    SetField(item, "section", (byte)section);
                    SetField(item, "unit", (byte)0);

                    // A totals object is passed alongside the item for the SDK to fill.
                    var totals = Activator.CreateInstance(SdkType("InposEcrSaleTotals"))!;
                    var args = new object?[] { 700, item, totals };
                    int add = Code(Call("AddSaleItem", args));
                    if (add != 0)
                    {
                        try { Call("CancelSale", 700); } catch { }
                        return new InposSaleResult(false,
                            $"İNPOS ÜRÜN HATA {add}: {l.Name} • KDV %{l.VatRate} → KISIM {section}. Masa kapatılmadı.");
                    }

                    // Mali sepet: cihazın bildirdiği sepet toplamı kayda alınır.
                    try
                    {
                        // Used only to log the basket total in cents divided by 100. Any error
                        // here is ignored, so logging cannot fail the sale.
                        var totalField = totals.GetType().GetField("totalAmount", BindingFlags.Instance | BindingFlags.Public);
                        if (totalField != null)
                        {
                            decimal fiscalBasket = Convert.ToDecimal(totalField.GetValue(totals), CultureInfo.InvariantCulture) / 100m;
                            logs.Add($"MALİ SEPET: {fiscalBasket:N2} TL");
                        }
                    }
                    catch { }
                }

                // Chosen by substring. Yemek is tested before Kart, so a type containing both gets
                // 2, and any other type gets 1.
                int method = paymentType.Contains("Yemek", StringComparison.OrdinalIgnoreCase) ? 2
                    : paymentType.Contains("Kart", StringComparison.OrdinalIgnoreCase) ? 0
                    : 1;

                // The device is charged the basket total rather than paymentAmount, so the payment
                // matches the items sent.
                ulong paymentCents = (ulong)Math.Round(
                    itemizedTotal * 100m,
                    MidpointRounding.AwayFromZero);

                int pay = Code(Call("AddPayment", method, paymentCents));
                if (pay != 0)
                {
                    try { Call("CancelSale", 700); } catch { }
                    return new InposSaleResult(false, "İNPOS ÖDEME HATA: " + pay);
                }

                // From here the catch no longer cancels, because the payment has already been
                // handed to the device.
                paymentSent = true;
                logs.Add($"ÖDEME İNPOS'A GÖNDERİLDİ: {paymentType} • {itemizedTotal:N2} TL");

                var sw = Stopwatch.StartNew();
                string last = "";
                bool completed = false;

                // Polls every 350 ms for up to 120 s. Idle or DataFinalized in the sale state
                // counts as completed. Cancel, Error or Failed ends the loop early as not
                // completed. A non-zero read just keeps polling.
                while (sw.ElapsedMilliseconds < 120000)
                {
                    var st = new object?[] { 700, 0, 0 };
                    int code = Code(Call("EcrSaleState", st));

                    if (code == 0)
                    {
                        // Keeps the latest readable "ECR / SALE" pair for the result and the
                        // failure message.
                        last = st[1]?.ToString() + " / " + st[2]?.ToString();
                        string sale = st[2]?.ToString() ?? "";

                        if (sale.IndexOf("Idle", StringComparison.OrdinalIgnoreCase) >= 0
                            || sale.IndexOf("DataFinalized", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            completed = true;
                            break;
                        }

                        if (sale.IndexOf("Cancel", StringComparison.OrdinalIgnoreCase) >= 0
                            || sale.IndexOf("Error", StringComparison.OrdinalIgnoreCase) >= 0
                            || sale.IndexOf("Failed", StringComparison.OrdinalIgnoreCase) >= 0)
                            break;
                    }

                    Thread.Sleep(350);
                }

                // Returns without CancelSale, since the payment was already sent. The last seen
                // state goes back with the failure.
                if (!completed)
                    return new InposSaleResult(false,
                        string.Join("\n", logs) + "\nİNPOS ödeme alındı fakat mali satış kapanışı doğrulanamadı. GALRELIX masası KAPATILMADI. Durum: " + last,
                        last);

                // Clearing the flag has no effect on the finally block, which always closes the
                // session.
                saleStarted = false;
                return new InposSaleResult(true,
                    string.Join("\n", logs) + $"\nİNPOS KISMİ TAHSİLAT TAMAMLANDI: {itemizedTotal:N2} TL",
                    last);
            }
            catch (Exception ex)
            {
                // Cancels only a sale that was started but never paid. Once a payment is sent, an
                // exception leaves the device state untouched.
                if (saleStarted && !paymentSent)
                {
                    try { Call("CancelSale", 700); } catch { }
                }

                return new InposSaleResult(false, "İNPOS: " + (ex.InnerException?.Message ?? ex.Message));
            }
            finally
            {
                // Runs after every path, including returns made before Init, and ignores any Close
                // error.
                try { Call("Close"); } catch { }
            }
        }

        public static OkcTestResult RealCashTest1Tl(OkcDevice d)
        {
            lock (SdkGate)
                return RealCashTest1TlCore(d);
        }

        /// <summary>
        /// Makes a real 1.00 sale: a single item of 100 cents with multiplier 1000 in section 1,
        /// paid through AddPayment with method 1 and 100 cents. Unlike SendSaleCore, it only
        /// refuses a TSM connection type, does not require an Idle sale state first and does not
        /// look up sections. It polls the state every 500 ms for up to 30 s.
        /// </summary>
        private static OkcTestResult RealCashTest1TlCore(OkcDevice d)
        {
            var logs = new List<string> { "1,00 TL GERÇEK MALİ NAKİT TESTİ" };
            bool saleStarted = false;
            bool paymentSent = false;

            try
            {
                // Only the type TSM is refused, so any other connection type goes on to the test.
                if (d.ConnectionType.Equals("TSM", StringComparison.OrdinalIgnoreCase))
                    return new OkcTestResult(false, "Bu test GMP3 içindir.");
                if (Environment.Is64BitProcess)
                    return new OkcTestResult(false, "İNPOS SDK için program x86 çalışmalıdır.");

                ExtType();
                if (!Init(d, logs))
                    return new OkcTestResult(false, string.Join("\n", logs));

                var before = new object?[] { 700, 0, 0 };
                int beforeCode = Code(Call("EcrSaleState", before));
                if (beforeCode != 0)
                    return new OkcTestResult(false, string.Join("\n", logs) + "\n✕ ECR DURUM HATA: " + beforeCode);
                logs.Add($"✓ BAŞLANGIÇ DURUMU: ECR={before[1]} • SALE={before[2]}");

                if (before[1]?.ToString()?.IndexOf("Login", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    int login = Code(Call("Login", 700));
                    if (login != 0)
                        return new OkcTestResult(false, string.Join("\n", logs) + "\n✕ LOGIN HATA: " + login);
                    Thread.Sleep(200);
                }

                int start = Code(Call("StartSale", 700));
                if (start != 0)
                    return new OkcTestResult(false, string.Join("\n", logs) + "\n✕ START SALE HATA: " + start);
                saleStarted = true;
                logs.Add("✓ SATIŞ BAŞLATILDI");

                var item = Activator.CreateInstance(SdkType("InposEcrSaleItem"))!;
                SetField(item, "name", "GALRELIX TEST 1TL");
                SetField(item, "unitPrice", (ulong)100);
                SetField(item, "multiplier", (uint)1000);
                SetField(item, "discountRate", (ushort)0);
                SetField(item, "discountAmount", (ulong)0);
                SetField(item, "section", (byte)1);
                SetField(item, "unit", (byte)0);

                var totals = Activator.CreateInstance(SdkType("InposEcrSaleTotals"))!;
                var args = new object?[] { 700, item, totals };
                // A non-zero result cancels the started sale, and the message points at the
                // section 1 and VAT setup.
                int add = Code(Call("AddSaleItem", args));
                if (add != 0)
                {
                    try { Call("CancelSale", 700); } catch { }
                    return new OkcTestResult(false,
                        string.Join("\n", logs) + "\n✕ ÜRÜN EKLEME HATA: " + add + "\nKISIM 1 / KDV ayarını İNPOS üzerinde kontrol edin.");
                }
                logs.Add("✓ TEST ÜRÜNÜ EKLENDİ • 1,00 TL • KISIM 1");

                int pay = Code(Call("AddPayment", 1, (ulong)100));
                if (pay != 0)
                {
                    try { Call("CancelSale", 700); } catch { }
                    return new OkcTestResult(false, string.Join("\n", logs) + "\n✕ NAKİT ÖDEME HATA: " + pay);
                }
                paymentSent = true;
                logs.Add("✓ 1,00 TL NAKİT ÖDEME GÖNDERİLDİ");

                var sw = Stopwatch.StartNew();
                string last = "";
                // Polling stops only when the sale state shows Idle. Failed reads keep polling
                // until the 30 s run out.
                while (sw.ElapsedMilliseconds < 30000)
                {
                    var state = new object?[] { 700, 0, 0 };
                    int code = Code(Call("EcrSaleState", state));
                    if (code == 0)
                    {
                        last = state[1] + " / " + state[2];
                        if ((state[2]?.ToString() ?? "").IndexOf("Idle", StringComparison.OrdinalIgnoreCase) >= 0)
                            break;
                    }
                    Thread.Sleep(500);
                }

                logs.Add("SON SATIŞ DURUMU: " + last);
                // A last state read made only for the log. Its return code is ignored.
                try
                {
                    var final = new object?[] { 700, 0, 0 };
                    Call("EcrSaleState", final);
                    logs.Add($"✓ SON ECR: {final[1]} • SALE={final[2]}");
                }
                catch { }

                // The outcome depends on the last polled text, not on the extra read above.
                if (last.IndexOf("Idle", StringComparison.OrdinalIgnoreCase) < 0)
                    return new OkcTestResult(false,
                        string.Join("\n", logs) + "\n\nMALİ TEST SON DURUMU DOĞRULANAMADI. Ödeme gönderilmiş olabilir; ikinci testten önce fiziksel ÖKC fişini ve son işlemi kontrol edin.");

                saleStarted = false;
                return new OkcTestResult(true,
                    string.Join("\n", logs) + "\n\nGERÇEK 1,00 TL MALİ TEST CİHAZDA KAPANDI. FİŞİ KONTROL EDİN.");
            }
            catch (Exception ex)
            {
                if (saleStarted && !paymentSent)
                {
                    try { Call("CancelSale", 700); } catch { }
                }

                // When the payment was already sent, the message adds a hint to check the printed
                // receipt before trying again.
                return new OkcTestResult(false,
                    string.Join("\n", logs) + "\n✕ İNPOS SATIŞ TESTİ: " + (ex.InnerException?.Message ?? ex.Message) +
                    (paymentSent ? "\nÖdeme kabul edilmiş olabilir; yeniden denemeden önce fiziksel fişi kontrol edin." : ""));
            }
            finally
            {
                try { Call("Close"); } catch { }
            }
        }

        public static OkcTestResult Test(OkcDevice d)
        {
            lock (SdkGate)
                return TestCore(d);
        }

        /// <summary>
        /// Checks the setup step by step, adding a log line for each check that passes and
        /// returning the log so far at the first failure. Unlike the other routines it does not go
        /// through Init, so it does not close any earlier session first, and it closes explicitly
        /// instead of in a finally block. A failed state read only adds a warning, so the test can
        /// still succeed.
        /// </summary>
        private static OkcTestResult TestCore(OkcDevice d)
        {
            var logs = new List<string>();
            try
            {
                logs.Add("BAĞLANTI: " + d.ConnectionType);
                if (d.ConnectionType.Equals("TSM", StringComparison.OrdinalIgnoreCase))
                    return new OkcTestResult(false,
                        "TSM seçildi. Sağlanan İNPOS paketinde TSM API/kimlik bilgileri yok. Sahte TSM testi uygulanmadı; İNPOS TSM aktivasyon/API bilgileri gereklidir.");

                var missing = RequiredSdkFiles.Where(x => !File.Exists(Path.Combine(SdkDirectory, x))).ToArray();
                if (missing.Length > 0)
                    return new OkcTestResult(false, "SDK BAĞIMLILIĞI EKSİK: " + string.Join(", ", missing));
                logs.Add("✓ SDK DOSYALARI TAM");

                if (Environment.Is64BitProcess)
                    return new OkcTestResult(false,
                        string.Join("\n", logs) + "\n✕ PROGRAM x64. İNPOS SDK 32-bit; x86 gerekli.");
                logs.Add("✓ x86 PROCESS");

                // The length is counted after trimming, and the serial is uppercased only for the
                // log and the SDK call.
                if (d.SerialNo.Trim().Length != 12)
                    return new OkcTestResult(false,
                        string.Join("\n", logs) + "\n✕ Sicil numarası 12 karakter olmalı.");
                logs.Add("✓ SİCİL: " + d.SerialNo.Trim().ToUpperInvariant());

                if (!IPAddress.TryParse(d.ListenIp.Trim(), out _))
                    return new OkcTestResult(false,
                        string.Join("\n", logs) + "\n✕ PC/Listen IP geçersiz.");

                // Parsing above rejects malformed text. This check then requires the address to
                // belong to one of this machine's IPv4 interfaces.
                if (!IsLocalIpv4Address(d.ListenIp.Trim()))
                    return new OkcTestResult(false,
                        string.Join("\n", logs) + "\n✕ " + d.ListenIp + " bu PC'nin aktif IPv4 adresi değil.");
                logs.Add("✓ PC/LISTEN IP: " + d.ListenIp.Trim());

                if (d.Port < 1 || d.Port > 65535)
                    return new OkcTestResult(false, string.Join("\n", logs) + "\n✕ Port geçersiz.");
                logs.Add("✓ PORT: " + d.Port);

                if (d.ApplicationNo <= 0)
                    return new OkcTestResult(false,
                        string.Join("\n", logs) + "\n✕ Eşleşme/Uygulama No girilmelidir.");
                logs.Add("✓ EŞLEŞME / UYG.NO: " + d.ApplicationNo);

                ExtType();
                logs.Add("✓ SDK YÜKLENDİ");

                // Uses the same 20 s retry-on-2 loop as Init, but against a working copy of the IP
                // that can switch to the any-address below.
                int code = 2;
                var sw = Stopwatch.StartNew();
                string selectedIp = d.ListenIp.Trim();
                while (sw.ElapsedMilliseconds < 20000)
                {
                    code = Convert.ToInt32(Call("Initialize", d.ApplicationNo, d.SerialNo.Trim().ToUpperInvariant(),
                        selectedIp, (ushort)d.Port, 700));

                    if (code == 0 || code != 2) break;
                    Thread.Sleep(150);
                }

                if (code == 2 && selectedIp != "0.0.0.0")
                {
                    sw.Restart();
                    selectedIp = "0.0.0.0";
                    while (sw.ElapsedMilliseconds < 10000)
                    {
                        code = Convert.ToInt32(Call("Initialize", d.ApplicationNo, d.SerialNo.Trim().ToUpperInvariant(),
                            selectedIp, (ushort)d.Port, 700));

                        if (code == 0 || code != 2) break;
                        Thread.Sleep(150);
                    }
                }

                // Closes before reporting the failure and the last code.
                if (code != 0)
                {
                    try { Call("Close"); } catch { }
                    return new OkcTestResult(false,
                        string.Join("\n", logs) + "\n✕ INITIALIZE HATA: " + code +
                        "\nKod 2 = InposConnectionError. GALRELIX üreticinin demo programındaki gibi cihazın PC listener bağlantısını bekleyerek tekrar denedi. Uygulamanın cihazda ETKİN olduğundan emin olun.");
                }

                logs.Add("✓ GERÇEK CİHAZ BAĞLANTISI");

                try
                {
                    // Non-zero codes and exceptions here only add warning lines and do not fail
                    // the test.
                    var s = new object?[] { 700, 0, 0 };
                    int ec = Convert.ToInt32(Call("EcrSaleState", s));
                    logs.Add(ec == 0
                        ? $"✓ DURUM OKUNDU • ECR={s[1]} • SALE={s[2]}"
                        : "⚠ DURUM SORGU KODU: " + ec);
                }
                catch (Exception ex) { logs.Add("⚠ DURUM: " + (ex.InnerException?.Message ?? ex.Message)); }

                try { Call("Close"); logs.Add("✓ BAĞLANTI KAPATILDI"); } catch { }

                return new OkcTestResult(true,
                    string.Join("\n", logs) + "\n\nGERÇEK CİHAZ İLETİŞİM TESTİ BAŞARILI.");
            }
            catch (BadImageFormatException)
            {
                return new OkcTestResult(false,
                    string.Join("\n", logs) + "\n✕ SDK 32-bit. Program x86 çalıştırılmalı.");
            }
            catch (Exception ex)
            {
                // Closes any session that may have opened, ignoring errors, before reporting the
                // inner exception message.
                try { Call("Close"); } catch { }
                return new OkcTestResult(false,
                    string.Join("\n", logs) + "\n✕ İNPOS SDK: " + (ex.InnerException?.Message ?? ex.Message));
            }
        }
    }
}
