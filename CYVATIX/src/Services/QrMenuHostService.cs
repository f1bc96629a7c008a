/*
 * Runs a small embedded web server on a fixed port that serves a restaurant's QR menu to phones on
 * the local network. StartAsync builds the app once, maps two HTML pages and a set of JSON
 * endpoints, and starts it; the HTML pages load /api/menu from the browser and draw the menu
 * themselves. Menu, table, order and waiter-call data come from a new AppDbContext opened per
 * request. While LocalReadOnly is true, the order, waiter-call, bill and call-list endpoints
 * answer 403 before reading their body, so only menu viewing works.
 */
using CYVATIX.Data;
using CYVATIX.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace CYVATIX.Services;

public static class QrMenuHostService
{
    /// <summary>
    /// Null until a start has finished, and set only after the server is listening; IsRunning reads
    /// it.
    /// </summary>
    private static WebApplication? _app;
    /// <summary>
    /// Task that completes when the host shuts down; it is stored here and not awaited here.
    /// </summary>
    private static Task? _runTask;
    public const int Port = 8096;

    /// <summary>
    /// A count of one lets only one StartAsync run the build-and-start sequence at a time.
    /// </summary>
    private static readonly SemaphoreSlim StartGate = new(1, 1);

    /// <summary>Sipariş PC’ye düşmez.</summary>
    private static readonly bool LocalReadOnly = true;

    /// <summary>
    /// Loopback address for this machine. The server itself binds to every interface (see
    /// StartAsync), so this and LanUrl only describe addresses; they don't pick one.
    /// </summary>
    public static string LocalUrl => $"http://localhost:{Port}";
    /// <summary>
    /// Calls GetLocalIpAddress on every read, so the value follows whatever network the machine is
    /// on at that moment.
    /// </summary>
    public static string LanUrl => $"http://{GetLocalIpAddress()}:{Port}";
    /// <summary>
    /// The /view page is the read-only menu, with no cart or buttons.
    /// </summary>
    public static string StandardMenuUrl => LanUrl + "/view";

    public static bool IsRunning => _app != null;

    /// <summary>
    /// Idempotent: a second call returns once _app is set. If building or starting throws, _app
    /// stays null, the gate is still released, and a later call tries again.
    /// </summary>
    public static async Task StartAsync()
    {
        // Waits here so that two callers racing at startup don't both pass the _app check and bind
        // the port twice.
        await StartGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_app != null) return;

            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls($"http://0.0.0.0:{Port}");
            var app = builder.Build();

            app.MapGet("/", async ctx =>
            {
                // The bare root address goes to the ordering page.
                ctx.Response.Redirect("/menu");
                await Task.CompletedTask;
            });

            app.MapGet("/menu", async ctx =>
            {
                // A missing or non-numeric tableId parses to 0. The page then shows the name from
                // the query, or a default.
                var tableId = int.TryParse(ctx.Request.Query["tableId"], out var id) ? id : 0;
                var tableName = ctx.Request.Query["table"].ToString();
                ctx.Response.ContentType = "text/html; charset=utf-8";
                await ctx.Response.WriteAsync(BuildMenuHtml(tableId, tableName));
            });

            // Same query handling as /menu, but it serves the view-only page.
            app.MapGet("/view", async ctx =>
            {
                var tableId = int.TryParse(ctx.Request.Query["tableId"], out var id) ? id : 0;
                var tableName = ctx.Request.Query["table"].ToString();
                ctx.Response.ContentType = "text/html; charset=utf-8";
                await ctx.Response.WriteAsync(BuildStandardMenuHtml(tableId, tableName));
            });

            // Answers the menu JSON that both HTML pages fetch on load. Its shape is { restaurant,
            // tableId, table, categories: [{ name, products: [{ id, name, price, description,
            // imageUrl }] }] }.
            app.MapGet("/api/menu", (HttpRequest request) =>
            {
                var tableId = int.TryParse(request.Query["tableId"], out var id) ? id : 0;
                var tableName = request.Query["table"].ToString();

                using var db = new AppDbContext();
                // A tableId of 0 or below skips the database lookup, and an unknown id gives null.
                // In both cases the name falls back to the query.
                var table = tableId > 0 ? db.RestaurantTables.FirstOrDefault(x => x.Id == tableId) : null;
                // Name precedence is the stored table name, then the non-blank query value, then
                // "Masa". For example, tableId=5 with a stored name "Bahçe 2" shows "Bahçe 2"
                // whatever the query says.
                var safeTableName = table?.Name ?? (string.IsNullOrWhiteSpace(tableName) ? "Masa" : tableName);

                // Active menu categories sorted by SortOrder, then by name. Only the names are
                // kept, because products are matched by their Category text below.
                var categories = db.RestaurantMenuCategories
                    .Where(x => x.IsActive)
                    .OrderBy(x => x.SortOrder)
                    .ThenBy(x => x.Name)
                    .Select(x => x.Name)
                    .ToList();

                // With no active category rows, the distinct Category values of non-ingredient
                // products, in alphabetical order, are used instead.
                if (categories.Count == 0)
                {
                    categories = db.Products.Where(x => !x.IsIngredient).Select(x => x.Category).Distinct().OrderBy(x => x).ToList();
                }

                // Blank category names are dropped. Each remaining category runs its own product
                // query, and categories with no products still appear with an empty list.
                var data = categories.Where(x => !string.IsNullOrWhiteSpace(x)).Select(cat => new
                {
                    name = cat,
                    products = db.Products.Where(x => !x.IsIngredient && x.Category == cat)
                        .OrderBy(x => x.Name)
                        .AsEnumerable()
                        .Select(x => new { id = x.Id, name = x.Name, price = x.Price, description = x.Description, imageUrl = ProductImageStorage.ForWeb(ProductImageStorage.Resolve(x.ImageUrl, x.Id)) })
                        .ToList()
                }).ToList();

                // tableId is echoed exactly as parsed, so it can be 0 even when a name is
                // returned.
                return Results.Json(new
                {
                    restaurant = "GALRELIX RESTORAN",
                    tableId,
                    table = safeTableName,
                    categories = data
                });
            });

            // Creates an order from a cart. The table must exist and be active. Prices come from
            // the database, not from the request.
            app.MapPost("/api/order", async (HttpRequest request) =>
            {
                // Checked before the body is read, so while this flag is true nothing below runs
                // and the client gets 403 without a JSON body.
                if (LocalReadOnly)
                    return Results.StatusCode(403);

                var payload = await request.ReadFromJsonAsync<QrOrderRequest>();
                // A missing body, a null list and an empty list all get the same 400.
                if (payload == null || payload.Items == null || payload.Items.Count == 0)
                    return Results.BadRequest(new { ok = false, message = "Sepette ürün yok." });

                using var db = new AppDbContext();
                var table = db.RestaurantTables.FirstOrDefault(x => x.Id == payload.TableId);
                if (table == null || !table.IsActive)
                    return Results.BadRequest(new { ok = false, message = "Geçersiz veya kapalı masa." });

                // KitchenSentAt is set at creation, and each line's SentToKitchenQuantity below
                // equals its Quantity. Lines are therefore recorded as already sent to the
                // kitchen.
                var order = new RestaurantOrder
                {
                    RestaurantTableId = table.Id,
                    OpenedAt = DateTime.Now,
                    IsOpen = true,
                    CustomerName = string.IsNullOrWhiteSpace(payload.CustomerName) ? "QR Menü - " + table.Name : payload.CustomerName,
                    CustomerPhone = "",
                    CustomerAddress = "",
                    OrderChannel = "QR Menü",
                    Note = payload.Note ?? "",
                    OpenedByUserName = "QR Menü",
                    KitchenSentAt = DateTime.Now,
                    TotalAmount = 0
                };
                // The first save gives the order its Id, which each item row needs as
                // RestaurantOrderId.
                db.RestaurantOrders.Add(order);
                db.SaveChanges();

                decimal total = 0;
                // Zero or negative quantities are skipped, and so are unknown product ids. If
                // every line is skipped, the order stays saved with no items and a total of 0.
                foreach (var item in payload.Items.Where(x => x.Quantity > 0))
                {
                    var product = db.Products.FirstOrDefault(x => x.Id == item.ProductId);
                    if (product == null) continue;
                    // Quantity is decimal, so fractional amounts are kept. Example: price 45.50 ×
                    // quantity 2 = 91.00 added to total.
                    var lineTotal = product.Price * item.Quantity;
                    total += lineTotal;
                    db.RestaurantOrderItems.Add(new RestaurantOrderItem
                    {
                        RestaurantOrderId = order.Id,
                        ProductId = product.Id,
                        ProductName = product.Name,
                        Price = product.Price,
                        Quantity = item.Quantity,
                        Total = lineTotal,
                        Note = item.Note ?? "",
                        SentToKitchenQuantity = item.Quantity
                    });
                }

                // The second save writes the items and the final total together. The first save
                // has already stored the order header with TotalAmount 0.
                order.TotalAmount = total;
                db.SaveChanges();

                return Results.Json(new { ok = true, message = "Siparişiniz mutfağa gönderildi.", orderId = order.Id, total });
            });

            // Records a waiter call for an active table, with Status "Bekliyor".
            app.MapPost("/api/call-waiter", async (HttpRequest request) =>
            {
                if (LocalReadOnly)
                    return Results.StatusCode(403);

                var payload = await request.ReadFromJsonAsync<QrWaiterCallRequest>();
                if (payload == null) return Results.BadRequest(new { ok = false });

                using var db = new AppDbContext();
                var table = db.RestaurantTables.FirstOrDefault(x => x.Id == payload.TableId);
                if (table == null || !table.IsActive) return Results.BadRequest(new { ok = false, message = "Geçersiz masa." });

                db.QrWaiterCalls.Add(new QrWaiterCall
                {
                    RestaurantTableId = payload.TableId,
                    TableName = table?.Name ?? payload.TableName ?? $"Masa {payload.TableId}",
                    CustomerNote = payload.Note ?? "Garson çağrısı",
                    RequestedAt = DateTime.Now,
                    Status = "Bekliyor"
                });
                db.SaveChanges();
                return Results.Json(new { ok = true, message = "Garsona haber verildi." });
            });

            // Marks the table's bill as requested and also adds a waiter call, so the request
            // shows in the same call list.
            app.MapPost("/api/request-bill", async (HttpRequest request) =>
            {
                if (LocalReadOnly)
                    return Results.StatusCode(403);

                var payload = await request.ReadFromJsonAsync<QrWaiterCallRequest>();
                if (payload == null) return Results.BadRequest(new { ok = false });

                using var db = new AppDbContext();
                var table = db.RestaurantTables.FirstOrDefault(x => x.Id == payload.TableId);
                if (table == null || !table.IsActive) return Results.BadRequest(new { ok = false, message = "Geçersiz masa." });
                var tableName = table.Name;

                // Only the most recently opened order that is still open for the table is stamped.
                // With no open order, just the waiter call is saved.
                var order = db.RestaurantOrders.Where(x => x.RestaurantTableId == payload.TableId && x.IsOpen).OrderByDescending(x => x.OpenedAt).FirstOrDefault();
                if (order != null) order.BillRequestedAt = DateTime.Now;

                // The note text is fixed here, so the Note and TableName sent by the client are
                // not used for this endpoint.
                db.QrWaiterCalls.Add(new QrWaiterCall
                {
                    RestaurantTableId = payload.TableId,
                    TableName = tableName,
                    CustomerNote = "HESAP İSTE • Müşteri hesabı istiyor",
                    RequestedAt = DateTime.Now,
                    Status = "Bekliyor"
                });
                // A single save writes the bill timestamp and the new call together.
                db.SaveChanges();
                return Results.Json(new { ok = true, message = "Hesap isteğiniz iletildi." });
            });

            app.MapGet("/api/waiter-calls", () =>
            {
                if (LocalReadOnly)
                    return Results.StatusCode(403);

                using var db = new AppDbContext();
                // Every call whose Status is not "Tamamlandı" is listed, newest first. requestedAt
                // is shortened to hours and minutes, so calls from different days can show the
                // same time.
                var calls = db.QrWaiterCalls.Where(x => x.Status != "Tamamlandı").OrderByDescending(x => x.RequestedAt).Select(x => new { x.Id, x.TableName, x.CustomerNote, requestedAt = x.RequestedAt.ToString("HH:mm"), x.Status }).ToList();
                return Results.Json(calls);
            });

            // StartAsync returns once the server is listening. Only after that is _app assigned,
            // so IsRunning never reports a server that failed to bind.
            await app.StartAsync().ConfigureAwait(false);
            _app = app;
            // WaitForShutdownAsync completes when the host stops. It is kept rather than awaited,
            // so StartAsync doesn't block for the server's lifetime.
            _runTask = app.WaitForShutdownAsync();
        }
        finally
        {
            StartGate.Release();
        }
    }

    /// <summary>
    /// Builds the ordering page. The browser loads /api/menu, keeps the cart in a page-local array,
    /// and posts to the order, waiter-call and bill endpoints.
    /// </summary>
    private static string BuildMenuHtml(int tableId, string tableName)
    {
        // A blank name becomes "Masa". The result is HTML-encoded for the header and also used for
        // the script constant, so an input like "A&B" appears as "A&amp;B" in both places.
        tableName = WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(tableName) ? "Masa" : tableName);
        // JSON serialization turns the encoded name into a quoted JavaScript string literal for
        // the script block.
        var tableNameJs = JsonSerializer.Serialize(tableName);
        // Inside this interpolated string, doubled braces become literal CSS and JavaScript
        // braces; only tableName, tableNameJs and tableId are substituted. In the script,
        // addToCart merges lines by productId, changeQty removes a line when its quantity reaches
        // 0, and the shown total is display-only, because /api/order prices the lines again from
        // the database. The posted items carry productId, quantity and note; their extra name and
        // price fields don't match any property of QrOrderItemRequest.
        return $@"<!DOCTYPE html>
<html lang=""tr"">
<head>
<meta charset=""utf-8""/>
<meta name=""viewport"" content=""width=device-width, initial-scale=1""/>
<title>GALRELIX RESTORAN QR Menü</title>
<style>
:root{{--orange:#f97316;--orange2:#fb923c;--dark:#172033;--muted:#64748b;--bg:#f4f6f8;}}
*{{box-sizing:border-box}} body{{margin:0;font-family:Segoe UI,Arial,sans-serif;background:var(--bg);color:var(--dark)}}
.header{{background:linear-gradient(135deg,#142438,#263e52 65%,#a94716);color:#fff;padding:22px 16px;position:sticky;top:0;z-index:10;box-shadow:0 6px 18px rgba(249,115,22,.25)}}
.header h1{{margin:0;font-size:24px}}.header p{{margin:6px 0 0;font-size:14px;opacity:.95}}
.wrap{{max-width:1000px;margin:0 auto;padding:14px}}
.tabs{{display:flex;gap:8px;overflow:auto;padding-bottom:6px;margin-bottom:14px}}.tab{{border:none;background:#fff;padding:10px 14px;border-radius:999px;white-space:nowrap;font-weight:700;color:var(--dark);box-shadow:0 1px 4px rgba(0,0,0,.06)}}.tab.active{{background:var(--orange);color:#fff}}
.products{{display:grid;grid-template-columns:repeat(auto-fill,minmax(155px,1fr));gap:12px}}
.card{{background:#fff;border:1px solid #e2e8f0;border-radius:18px;padding:14px;box-shadow:0 8px 24px rgba(15,23,42,.07)}}.card h3{{margin:0 0 8px;font-size:18px}}.desc{{color:var(--muted);font-size:12px;min-height:30px}}.price{{font-weight:800;color:var(--orange);margin:12px 0;font-size:22px}}.add{{width:100%;border:none;background:#16a34a;color:#fff;border-radius:12px;padding:12px;font-size:15px;font-weight:800}}
.actions{{display:grid;grid-template-columns:1fr 1fr;gap:10px;margin:16px 0}}.cartActions{{display:grid;grid-template-columns:1fr 1fr;gap:10px;margin-top:12px}}.bill{{background:#fff7ed;color:#c2410c}}.back{{background:#e2e8f0;color:#0f172a}}.actionbtn{{border:none;padding:14px;border-radius:14px;font-size:15px;font-weight:800}}.waiter{{background:#eff6ff;color:#1d4ed8}}.checkout{{background:var(--orange);color:#fff}}
.cartPage{{display:none;position:fixed;inset:0;z-index:60;background:var(--bg);overflow:auto}}.cartPage.open{{display:block}}.cartTop{{position:sticky;top:0;background:#fff;border-bottom:1px solid #e2e8f0;padding:14px;z-index:2}}.cartInner{{max-width:760px;margin:0 auto;padding:16px}}.cart{{background:#fff;border:1px solid #e2e8f0;border-radius:18px;padding:16px}}.cart-item{{display:flex;justify-content:space-between;gap:8px;padding:8px 0;border-bottom:1px dashed #e2e8f0}}.qty{{display:flex;align-items:center;gap:8px}}.qty button{{width:28px;height:28px;border:none;border-radius:50%;background:#f1f5f9;font-weight:800}}.total{{display:flex;justify-content:space-between;align-items:center;font-size:24px;font-weight:900;margin-top:12px}}.send{{width:100%;margin-top:12px;border:none;background:#16a34a;color:#fff;border-radius:16px;padding:16px;font-size:18px;font-weight:800}}.note{{width:100%;min-height:70px;padding:10px;border:1px solid #cbd5e1;border-radius:12px;margin-top:10px}}.empty{{padding:20px;text-align:center;color:var(--muted)}}
.notice{{margin-top:10px;background:#fff7ed;border:1px solid #fed7aa;color:#9a3412;padding:10px;border-radius:12px;display:none}}
</style>
</head>
<body>
<div class=""header""><div class=""wrap""><h1>🍽 GALRELIX RESTORAN</h1><p>{tableName} • QR Menü ile sipariş verin</p></div></div>
<div class=""wrap"">
  <div id=""tabs"" class=""tabs""></div>
  <div class=""actions"">
    <button class=""actionbtn waiter"" onclick=""callWaiter()"">GARSONU ÇAĞIR</button>
    <button class=""actionbtn checkout"" onclick=""openCart()"">SEPETİM</button>
  </div>
  <div id=""products"" class=""products""></div>
</div>
<div id=""cartPage"" class=""cartPage"">
  <div class=""cartTop""><div class=""wrap"" style=""padding:0""><strong style=""font-size:22px"">SEPETİM</strong></div></div>
  <div class=""cartInner"">
    <div class=""cart"">
      <div id=""cartItems"" class=""empty"">Henüz ürün eklenmedi.</div>
      <textarea id=""note"" class=""note"" placeholder=""Sipariş notu (isteğe bağlı)""></textarea>
      <div class=""total""><span>TOPLAM</span><span id=""total"">0,00 TL</span></div>
      <div class=""cartActions"">
        <button class=""actionbtn waiter"" onclick=""callWaiter()"">GARSON ÇAĞIR</button>
        <button class=""actionbtn bill"" onclick=""requestBill()"">HESAP İSTE</button>
        <button class=""send"" style=""grid-column:1/-1;margin-top:0"" onclick=""submitOrder()"">SİPARİŞ VER</button>
        <button class=""actionbtn back"" style=""grid-column:1/-1"" onclick=""closeCart()"">MENÜYE DÖN</button>
      </div>
      <div id=""notice"" class=""notice""></div>
    </div>
  </div>
</div>
<script>
const tableId={tableId}; const tableName={tableNameJs};
let data=null; let activeCategory=''; const cart=[];
function money(v){{return new Intl.NumberFormat('tr-TR',{{minimumFractionDigits:2,maximumFractionDigits:2}}).format(v)+' TL';}}
function showNotice(msg){{const n=document.getElementById('notice');n.style.display='block';n.textContent=msg;setTimeout(()=>n.style.display='none',3500);}}
async function loadMenu(){{ const qp=`/api/menu?tableId=${{tableId}}&table=${{encodeURIComponent(tableName)}}`; const res=await fetch(qp); data=await res.json(); activeCategory=(data.categories[0]||{{}}).name||''; renderTabs(); renderProducts(); renderCart(); }}
function renderTabs(){{const t=document.getElementById('tabs');t.innerHTML='';(data.categories||[]).forEach(c=>{{const b=document.createElement('button');b.className='tab'+(c.name===activeCategory?' active':'');b.textContent=c.name;b.onclick=()=>{{activeCategory=c.name;renderTabs();renderProducts();}};t.appendChild(b);}});}}
function renderProducts(){{const p=document.getElementById('products');p.innerHTML=''; const cat=(data.categories||[]).find(x=>x.name===activeCategory); if(!cat){{p.innerHTML='<div class=""empty"">Ürün bulunamadı.</div>'; return;}} cat.products.forEach(pr=>{{const d=document.createElement('div');d.className='card'; d.innerHTML=`${{pr.imageUrl?`<img src=""${{pr.imageUrl}}"" style=""width:100%;height:110px;object-fit:cover;border-radius:10px"">`:''}}<h3>${{pr.name}}</h3><div class=""desc"">${{pr.description||'Lezzetli seçim'}}</div><div class=""price"">${{money(pr.price)}}</div><button class=""add"">SEPETE EKLE</button>`; d.querySelector('button').onclick=()=>addToCart(pr); p.appendChild(d);}});}}
function addToCart(pr){{let item=cart.find(x=>x.productId===pr.id); if(item)item.quantity++; else cart.push({{productId:pr.id,name:pr.name,price:pr.price,quantity:1,note:''}}); renderCart(); showNotice(pr.name+' sepete eklendi.');}}
function changeQty(id,delta){{let item=cart.find(x=>x.productId===id); if(!item)return; item.quantity+=delta; if(item.quantity<=0){{ const ix=cart.indexOf(item); cart.splice(ix,1);}} renderCart(); }}
function renderCart(){{const w=document.getElementById('cartItems'); if(cart.length===0){{w.className='empty';w.innerHTML='Henüz ürün eklenmedi.';}} else {{w.className=''; w.innerHTML=''; cart.forEach(i=>{{const row=document.createElement('div');row.className='cart-item';row.innerHTML=`<div><strong>${{i.name}}</strong><div style=""color:#64748b;font-size:12px"">${{money(i.price)}} x ${{i.quantity}}</div></div><div class=""qty""><button>-</button><strong>${{i.quantity}}</strong><button>+</button></div>`; const btns=row.querySelectorAll('button'); btns[0].onclick=()=>changeQty(i.productId,-1); btns[1].onclick=()=>changeQty(i.productId,1); w.appendChild(row);}});}}
 const total=cart.reduce((a,b)=>a+(b.price*b.quantity),0); document.getElementById('total').textContent=money(total); }}
async function submitOrder(){{ if(cart.length===0){{showNotice('Önce ürün ekleyin.');return;}} const res=await fetch('/api/order',{{method:'POST',headers:{{'Content-Type':'application/json'}},body:JSON.stringify({{tableId,tableName,note:document.getElementById('note').value,items:cart}})}}); const js=await res.json(); if(js.ok){{cart.splice(0,cart.length); document.getElementById('note').value=''; renderCart(); showNotice(js.message+' Adisyon #'+js.orderId);}} else showNotice(js.message||'Sipariş gönderilemedi.');}}
async function callWaiter(){{ const res=await fetch('/api/call-waiter',{{method:'POST',headers:{{'Content-Type':'application/json'}},body:JSON.stringify({{tableId,tableName,note:'Masadan garson çağrısı'}})}}); const js=await res.json(); showNotice(js.message||'Garsona haber verildi.'); }}
async function requestBill(){{ const res=await fetch('/api/request-bill',{{method:'POST',headers:{{'Content-Type':'application/json'}},body:JSON.stringify({{tableId,tableName,note:'HESAP İSTE'}})}}); const js=await res.json(); showNotice(js.message||'Hesap isteğiniz iletildi.'); }}
function openCart(){{document.getElementById('cartPage').classList.add('open');document.body.style.overflow='hidden';}}
function closeCart(){{document.getElementById('cartPage').classList.remove('open');document.body.style.overflow='';}}
loadMenu();
</script>
</body></html>";
    }

    /// <summary>
    /// Builds the view-only page. It uses the same /api/menu fetch and category tabs, but has no
    /// cart or action buttons. A blank name defaults to "QR Menü" instead of "Masa", and an empty
    /// category shows its own message.
    /// </summary>
    private static string BuildStandardMenuHtml(int tableId, string tableName)
    {
        tableName = WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(tableName) ? "QR Menü" : tableName);
        var tableNameJs = JsonSerializer.Serialize(tableName);
        return $@"<!DOCTYPE html>
<html lang=""tr"">
<head>
<meta charset=""utf-8""/>
<meta name=""viewport"" content=""width=device-width, initial-scale=1""/>
<title>GALRELIX RESTORAN QR Menü</title>
<style>
:root{{--orange:#f97316;--dark:#172033;--muted:#64748b;--bg:#f5f7fa}}
*{{box-sizing:border-box}}body{{margin:0;font-family:Segoe UI,Arial,sans-serif;background:var(--bg);color:var(--dark)}}
.hero{{background:linear-gradient(135deg,#142438,#263e52 65%,#a94716);color:#fff;padding:28px 16px}}.hero .inner{{max-width:980px;margin:auto}}.hero h1{{margin:0;font-size:26px}}.hero p{{margin:7px 0 0;color:#dbe4f0}}
.wrap{{max-width:980px;margin:auto;padding:16px}}.notice{{background:#fff7ed;border:1px solid #fed7aa;color:#9a3412;border-radius:14px;padding:12px 14px;margin-bottom:14px;font-weight:600}}
.tabs{{display:flex;gap:8px;overflow:auto;padding:4px 0 12px}}.tab{{border:1px solid #e2e8f0;background:#fff;color:#334155;border-radius:999px;padding:10px 15px;font-weight:700;white-space:nowrap}}.tab.active{{background:var(--orange);color:#fff;border-color:var(--orange)}}
.products{{display:grid;grid-template-columns:repeat(auto-fill,minmax(155px,1fr));gap:12px}}.card{{background:#fff;border:1px solid #e2e8f0;border-radius:18px;padding:16px;box-shadow:0 8px 24px rgba(15,23,42,.07)}}.card h3{{margin:0 0 7px;font-size:18px}}.desc{{color:var(--muted);font-size:13px;min-height:36px}}.price{{margin-top:14px;color:var(--orange);font-size:22px;font-weight:900}}.empty{{text-align:center;padding:30px;color:var(--muted)}}
.footer{{text-align:center;color:#94a3b8;padding:24px 0;font-size:12px}}
</style>
</head>
<body>
<div class=""hero""><div class=""inner""><h1>🍽 GALRELIX RESTORAN</h1><p>{tableName} • QR Menü</p></div></div>
<div class=""wrap"">
  <div class=""notice"">Bu menü yalnızca görüntüleme içindir. Buradan sipariş verilemez.</div>
  <div id=""tabs"" class=""tabs""></div>
  <div id=""products"" class=""products""></div>
  <div class=""footer"">GALRELIX RESTORAN • Dijital Menü</div>
</div>
<script>
const tableId={tableId}; const tableName={tableNameJs}; let data=null, activeCategory='';
function money(v){{return new Intl.NumberFormat('tr-TR',{{minimumFractionDigits:2,maximumFractionDigits:2}}).format(v)+' TL';}}
async function loadMenu(){{const r=await fetch(`/api/menu?tableId=${{tableId}}&table=${{encodeURIComponent(tableName)}}`);data=await r.json();activeCategory=(data.categories[0]||{{}}).name||'';renderTabs();renderProducts();}}
function renderTabs(){{const x=document.getElementById('tabs');x.innerHTML='';(data.categories||[]).forEach(c=>{{const b=document.createElement('button');b.className='tab'+(c.name===activeCategory?' active':'');b.textContent=c.name;b.onclick=()=>{{activeCategory=c.name;renderTabs();renderProducts();}};x.appendChild(b);}});}}
function renderProducts(){{const x=document.getElementById('products');x.innerHTML='';const c=(data.categories||[]).find(a=>a.name===activeCategory);if(!c||c.products.length===0){{x.innerHTML='<div class=""empty"">Bu kategoride ürün bulunmuyor.</div>';return;}}c.products.forEach(p=>{{const d=document.createElement('div');d.className='card';d.innerHTML=`${{p.imageUrl?`<img src=""${{p.imageUrl}}"" style=""width:100%;height:110px;object-fit:cover;border-radius:10px"">`:''}}<h3>${{p.name}}</h3><div class=""desc"">${{p.description||'Ürün bilgisi'}}</div><div class=""price"">${{money(p.price)}}</div>`;x.appendChild(d);}});}}
loadMenu();
</script>
</body></html>";
    }

    /// <summary>
    /// Picks an IPv4 address to show in LanUrl. It considers interfaces that are up and either
    /// Ethernet or Wi-Fi, and puts Wi-Fi first.
    /// </summary>
    private static string GetLocalIpAddress()
    {
        try
        {
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                            (n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet ||
                             n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211))
                .Where(n => !new[] { "virtual", "hyper-v", "docker", "vpn", "tap", "loopback" }.Any(s => (n.Description + " " + n.Name).Contains(s, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(n => n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 ? 0 : 1))
            {
                // Takes the first IPv4 address on the interface that is neither loopback nor
                // link-local (169.254.x.x). An interface with none such is passed over.
                var lan = ni.GetIPProperties().UnicastAddresses.Select(a => a.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a) && !a.ToString().StartsWith("169.254.", StringComparison.Ordinal));
                if (lan != null) return lan.ToString();
            }

            var host = Dns.GetHostEntry(Dns.GetHostName());
            return host.AddressList.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a) && !a.ToString().StartsWith("169.254.", StringComparison.Ordinal))?.ToString() ?? "127.0.0.1";
        }
        catch { return "127.0.0.1"; }
    }

    /// <summary>
    /// JSON body of /api/order, read through the web defaults of ReadFromJsonAsync, which match
    /// property names without regard to case. Explicit JSON nulls still replace the empty-string
    /// defaults, and the handler's ?? fallbacks cover that case.
    /// </summary>
    private sealed class QrOrderRequest
    {
        public int TableId { get; set; }
        public string TableName { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string Note { get; set; } = "";
        public List<QrOrderItemRequest> Items { get; set; } = new();
    }

    /// <summary>
    /// One cart line. Quantity is decimal, and values of zero or less are dropped by the order
    /// handler.
    /// </summary>
    private sealed class QrOrderItemRequest
    {
        public int ProductId { get; set; }
        public decimal Quantity { get; set; }
        public string Note { get; set; } = "";
    }

    /// <summary>
    /// Shared by /api/call-waiter and /api/request-bill; the bill endpoint reads only TableId.
    /// </summary>
    private sealed class QrWaiterCallRequest
    {
        public int TableId { get; set; }
        public string TableName { get; set; } = "";
        public string Note { get; set; } = "";
    }
}
