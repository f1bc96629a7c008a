namespace CYVATIX.Services;

// Garson (/garson) ve Ek Kasa (/pc) tarayıcı uygulamalarının sayfaları, manifestleri, service
// worker'ı ve simgeleri. Sayfalar yalnız bu sunucunun /api/* uçlarını kullanır.
public sealed partial class MobileWaiterServer
{
    /// <summary>
    /// Shared by both pages. #home, #table and #pcpanel start hidden and #login has no rule, so a
    /// page first shows the login box until the script calls show(). .msg and .dlg also start
    /// hidden until msg() or pick() shows them.
    /// </summary>
    private const string WebStyle = """
body{font-family:sans-serif;margin:0;background:#f3f3f3;color:#222}#home,#table,#pcpanel{display:none;padding:8px}.box{background:#fff;border-radius:8px;padding:10px;margin:8px 0}
input,select{font-size:16px;padding:8px;margin:4px 0;width:100%;box-sizing:border-box}button{font-size:15px;padding:10px;margin:3px;border:0;border-radius:6px;background:#ddd}button.main{background:#c81e2d;color:#fff;width:100%}
.bar{display:flex;justify-content:space-between;align-items:center;background:#222;color:#fff;padding:6px;border-radius:8px}.grid{display:flex;flex-wrap:wrap}.tbl,.prd{width:30%;min-height:70px;background:#fff}.tbl.busy{background:#ffd9a0}
.tab.on{background:#c81e2d;color:#fff}.row{display:flex;justify-content:space-between;align-items:center;border-bottom:1px solid #eee;padding:4px 0}.row span:first-of-type{flex:1}.new{color:#c81e2d}
.call{background:#fff3cd;padding:8px;margin:4px 0;border-radius:6px}.call.ready{background:#d4edda}.call.bill{background:#f8d7da}
.msg{display:none;position:fixed;top:8px;left:8px;right:8px;background:#222;color:#fff;padding:10px;border-radius:8px;z-index:9}.dlg{display:none;position:fixed;left:5%;right:5%;top:10%;max-height:80%;overflow:auto;background:#fff;padding:12px;border-radius:8px;box-shadow:0 0 30px #0008}
""";

    private const string WebScript = """
var KEY='galrelixGarsonToken',T=localStorage.getItem(KEY)||'',U=null,S=null,CUR=null,CART=[],SEC=0,CAT='',POLL=null;
function $(i){return document.getElementById(i)}
function esc(s){return String(s==null?'':s).replace(/[&<>"']/g,function(c){return{'&':'&amp;','<':'&lt;','>':'&gt;','"':'&quot;',"'":'&#39;'}[c]})}
function tl(n){return Number(n||0).toFixed(2)+' TL'}
function msg(t){var m=$('msg');m.textContent=t||'';m.style.display=t?'block':'none';if(t)setTimeout(function(){if(m.textContent===t)m.style.display='none'},4000)}
function can(p){return !!(U&&U.permissions&&U.permissions.some(function(x){return String(x).toLowerCase()===p}))}
function show(id){['login','home','table','pcpanel'].forEach(function(x){if($(x))$(x).style.display=x===id?'block':'none'})}
async function post(p,b){var r=await fetch(p,{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify(b||{})});var j={};try{j=await r.json()}catch(e){}
 if(r.status===401&&p.indexOf('/api/pc/manage-')<0){T='';localStorage.removeItem(KEY);show('login');msg(j.error||j.message||'Yeniden giriş yapın.');throw new Error('401')}
 if(r.status!==200){var m=j.error||j.message||('Hata '+r.status);msg(m);throw new Error(m)}
 return j}
function api(p,b){return post(p,Object.assign({token:T},b||{}))}
async function login(){try{var j=await post('/api/login',{username:$('lu').value.trim(),password:$('lp').value});T=j.token;localStorage.setItem(KEY,T);U=j.user;$('lp').value='';msg(j.message);home()}catch(e){}}
function logout(){T='';localStorage.removeItem(KEY);U=null;show('login')}
async function loadState(){var j=await api('/api/state');S=j;U=j.user;$('who').textContent=U.displayName+(j.dayOpen?'':' • GÜN AÇIK DEĞİL');renderHome();return j}
function home(){CUR=null;show('home');loadState().catch(function(){});clearInterval(POLL);POLL=setInterval(function(){if($('home').style.display==='block')loadState().catch(function(){})},5000)}
function renderHome(){var h='';S.calls.forEach(function(c){h+='<div class="call '+c.type+'"><b>'+esc(c.tableName)+'</b> '+esc(c.message)+' <button onclick="ack('+c.id+')">TAMAM</button></div>'});$('calls').innerHTML=h;
 h='';S.sections.forEach(function(s){h+='<button class="tab'+(s.id===SEC?' on':'')+'" onclick="SEC='+s.id+';renderHome()">'+esc(s.name)+'</button>'});$('sections').innerHTML=h;
 h='';S.tables.filter(function(t){return (t.sectionId||0)===SEC}).forEach(function(t){h+='<button class="tbl'+(t.orderId?' busy':'')+'" onclick="openTable('+t.id+')"><b>'+esc(t.name)+'</b><br>'+(t.orderId?tl(t.total):'Boş')+'</button>'});$('tables').innerHTML=h||'<p>Masa yok.</p>'}
async function ack(id){await api('/api/notification-ack',{notificationId:id});loadState()}
async function openTable(id){CART=[];var j=await api('/api/table',{tableId:id});CUR=j;show('table');renderTable()}
async function reloadTable(){if(!CUR)return;var j=await api('/api/table',{tableId:CUR.table.id});CUR=j;renderTable()}
function renderTable(){var o=CUR.order;$('tname').textContent=CUR.table.name;
 $('tinfo').innerHTML=o?('Toplam <b>'+tl(o.totalAmount)+'</b> • Ödenen '+tl(o.paid)+' • Kalan <b>'+tl(o.remaining)+'</b>'+(o.billRequestedAt?' • HESAP İSTENDİ':'')):'Açık adisyon yok.';
 $('tnote').value=o?o.note||'':'';var h='';CUR.items.forEach(function(i){h+='<div class="row">'+(window.PCSEL?'<input type="checkbox" class="isel" value="'+i.id+'">':'')+'<span>'+esc(i.quantity)+' x '+esc(i.productName)+(i.note?'<small> '+esc(i.note)+'</small>':'')+(i.sentToKitchenQuantity<i.quantity?' <small class="new">YENİ</small>':'')+'</span><span>'+tl(i.total)+'</span>'+
 (window.PCSEL?'<button onclick="qty('+i.id+',1)">+</button><button onclick="qty('+i.id+',-1)">-</button>':'')+
 (can('cancel')?'<button onclick="chg('+i.id+',false)">İPTAL</button>':'')+(can('return')?'<button onclick="chg('+i.id+',true)">İADE</button>':'')+'</div>'});$('titems').innerHTML=h||'<p>Ürün yok.</p>';
 $('paybox').style.display=can('payment')&&o?'block':'none';renderMenu();renderCart()}
function renderMenu(){var cats=S.categories.length?S.categories:[];if(!CAT&&cats.length)CAT=cats[0];var h='';cats.forEach(function(c){h+='<button class="tab'+(c===CAT?' on':'')+'" onclick="CAT=this.textContent;renderMenu()">'+esc(c)+'</button>'});$('cats').innerHTML=h;
 h='';S.products.filter(function(p){return p.category===CAT}).forEach(function(p){h+='<button class="prd" onclick="pick('+p.id+')">'+esc(p.name)+'<br><small>'+tl(p.price)+'</small></button>'});$('prods').innerHTML=h}
async function pick(id){var j=await api('/api/product-options',{productId:id});var p=j.product;if(!j.groups.length){CART.push({productId:id,name:p.name,quantity:1,extraOptionIds:[],note:''});renderCart();return}
 var h='<h3>'+esc(p.name)+'</h3>';j.groups.forEach(function(g){h+='<fieldset><legend>'+esc(g.name)+(g.isRequired?' *':'')+'</legend>';g.options.forEach(function(x){h+='<label><input type="'+(g.multiSelect?'checkbox':'radio')+'" name="g'+g.id+'" value="'+x.id+'"> '+esc(x.name)+(x.extraPrice>0?' (+'+tl(x.extraPrice)+')':'')+'</label><br>'});h+='</fieldset>'});
 h+='<input id="onote" placeholder="Ürün notu"><button id="ook">EKLE</button><button onclick="$(\'opts\').style.display=\'none\'">VAZGEÇ</button>';$('opts').innerHTML=h;$('opts').style.display='block';
 $('ook').onclick=function(){var ids=[],names=[];for(var g of j.groups){var sel=[].slice.call(document.querySelectorAll('input[name=g'+g.id+']:checked'));if(g.isRequired&&!sel.length){msg(g.name+' seçiniz.');return}sel.forEach(function(s){ids.push(parseInt(s.value));names.push(s.parentNode.textContent.trim())})}
  CART.push({productId:id,name:p.name+(names.length?' ('+names.join(', ')+')':''),quantity:1,extraOptionIds:ids,note:$('onote').value.trim()});$('opts').style.display='none';renderCart()}}
function renderCart(){var h='';CART.forEach(function(c,i){h+='<div class="row"><span>'+c.quantity+' x '+esc(c.name)+(c.note?' <small>'+esc(c.note)+'</small>':'')+'</span><button onclick="CART[' + i + '].quantity++;renderCart()">+</button><button onclick="CART.splice('+i+',1);renderCart()">SİL</button></div>'});$('cart').innerHTML=h||'<p>Sepet boş.</p>';$('sendorder').disabled=!CART.length}
async function sendOrder(){var j=await api('/api/order',{tableId:CUR.table.id,items:CART.map(function(c){return{productId:c.productId,quantity:c.quantity,extraOptionIds:c.extraOptionIds,note:c.note}}),orderNote:$('tnote').value});CART=[];msg(j.message);reloadTable()}
async function act(p,extra){var j=await api(p,Object.assign({tableId:CUR.table.id},extra||{}));msg(j.message||'Tamam');reloadTable()}
async function chg(id,ret){var r=prompt(ret?'İade nedeni':'İptal nedeni','');if(r===null)return;var j=await api(ret?'/api/return-item':'/api/cancel-item',{tableId:CUR.table.id,itemId:id,reason:r});msg(j.message);reloadTable()}
async function pay(){var a=parseFloat(($('payamt').value||'0').replace(',','.'))||0;var j=await api('/api/pay',{tableId:CUR.table.id,paymentType:$('paytype').value,amount:a});$('payamt').value='';msg(j.message);if(j.closed)home();else reloadTable()}
document.addEventListener('DOMContentLoaded',function(){if('serviceWorker' in navigator)navigator.serviceWorker.register('/sw.js').catch(function(){});if(T)home();else show('login')});
""";

    /// <summary>
    /// Ek Kasa additions, appended after WebScript in the same script block. PCSEL=true makes
    /// renderTable draw item checkboxes and the +/- buttons that call qty(), which is defined only
    /// here. The management token MT is kept only in memory, so a reload needs a new management
    /// login. mpost() sends MT as managementToken instead of the waiter token. tplIndex() gives -1
    /// when nothing is chosen, the value of the ANA FİŞ ŞABLONU option. channel() reloads state
    /// before opening the new service table so S is current. weighPrint() without a code uses the
    /// #wpcode field. browserPrint() uses an 80 mm page width when the server sends none. PK keeps
    /// the last package list so editPkg(i) reads the same order its row showed.
    /// </summary>
    private const string PcScript = """
window.PCSEL=true;var MT='',PK=[];
function panel(id){show('pcpanel');['pkg','wgh','mgmt'].forEach(function(x){$(x).style.display=x===id?'block':'none'});if(id==='pkg')loadPackages().catch(function(){})}
async function channel(ch){var j=await api('/api/pc/channel-start',{channel:ch});await loadState();openTable(j.tableId)}
async function qty(id,d){await api('/api/pc/item-quantity',{tableId:CUR.table.id,itemId:id,delta:d});reloadTable()}
async function multi(ret){var ids=[].slice.call(document.querySelectorAll('.isel:checked')).map(function(x){return parseInt(x.value)});if(!ids.length){msg('Ürün seçiniz.');return}var r=prompt(ret?'İade nedeni':'İptal nedeni','');if(r===null)return;var j=await api(ret?'/api/pc/return-items':'/api/pc/cancel-items',{tableId:CUR.table.id,itemIds:ids,reason:r});msg(j.message);reloadTable()}
async function loadTemplates(){var j=await api('/api/pc/receipt-options');$('tpl').innerHTML=j.templates.map(function(t){return '<option value="'+t.index+'">'+esc(t.name)+(t.printerName?' • '+esc(t.printerName):'')+'</option>'}).join('')}
function tplIndex(){return parseInt($('tpl').value||'-1')}
async function browserPrint(){var d=await api('/api/pc/print-data',{tableId:CUR.table.id,templateIndex:tplIndex()});var h='<html><head><meta charset="utf-8"><title>Fiş</title></head><body style="font-family:monospace;font-size:12px;width:'+(d.receiptWidthMm||80)+'mm">';
 h+='<center><b>'+esc(d.receiptHeader)+'</b><br>'+esc(d.receiptSubHeader)+'</center><hr>'+esc(d.tableName)+' • #'+d.orderId+'<br>'+esc(d.waiterName)+' • '+esc(d.createdText)+'<br>';
 if(d.customerName)h+=esc(d.customerName)+' '+esc(d.customerPhone)+'<br>'+esc(d.customerAddress)+'<br>';if(d.courierName)h+='Kurye: '+esc(d.courierName)+'<br>';h+='<hr><table style="width:100%">';
 d.items.forEach(function(i){h+='<tr><td>'+esc(i.quantity)+' x '+esc(i.productName)+(i.note?'<br><small>'+esc(i.note)+'</small>':'')+'</td><td align="right">'+tl(i.total)+'</td></tr>'});
 h+='</table><hr><b>TOPLAM '+tl(d.total)+'</b><hr><center>'+esc(d.receiptFooter)+'<br>'+esc(d.receiptBrandFooter)+'</center></body></html>';var w=window.open('','_blank');w.document.write(h);w.document.close();w.focus();w.print()}
function route(){return{useSelectedPrintRoute:true,templateIndex:tplIndex()}}
async function weighSave(){var j=await api('/api/pc/weighing-save',{tableId:CUR.table.id});$('wout').innerHTML=(j.barcodeSvg||'')+'<br><b>'+esc(j.code)+'</b> • '+tl(j.amount)+'<br>'+esc(j.message)+'<br><button onclick="weighPrint(\''+esc(j.code)+'\')">ANA KASADA YAZDIR</button>';reloadTable()}
async function weighClaim(){var j=await api('/api/pc/weighing-claim',{tableId:CUR.table.id,code:$('wcode').value.trim()});$('wcode').value='';msg(j.message);reloadTable()}
async function weighPrint(code){var j=await api('/api/pc/weighing-print-main',Object.assign({code:code||$('wpcode').value.trim()},route()));msg(j.message)}
async function scale(){var j=await api('/api/pc/scale-status');$('scale').textContent=j.hasReading?(j.weight+' kg ('+j.source+')'):j.message}
async function loadPackages(){var j=await api('/api/pc/channel-state');PK=j.orders;$('couriers').innerHTML='<option value="">Kurye</option>'+j.couriers.map(function(c){return '<option>'+esc(c)+'</option>'}).join('');
 $('pklist').innerHTML=j.orders.map(function(o,i){return '<div class="row"><span><b>'+esc(o.orderChannel)+'</b> #'+o.id+' '+esc(o.customerName)+' • '+esc(o.deliveryStatus||(o.isOpen?'Açık':''))+' • '+tl(o.totalAmount)+(o.courierName?' • '+esc(o.courierName):'')+'</span><button onclick="openTable('+o.restaurantTableId+')">AÇ</button>'+(o.orderChannel==='Paket Satış'?'<button onclick="editPkg('+i+')">BİLGİ</button>':'')+'</div>'}).join('')||'<p>Açık sipariş yok.</p>'}
function editPkg(i){var o=PK[i];$('pkform').style.display='block';$('pkform').dataset.table=o.restaurantTableId;$('pcn').value=o.customerName||'';$('pcp').value=o.customerPhone||'';$('pca').value=o.customerAddress||'';$('couriers').value=o.courierName||'';$('pst').value=o.deliveryStatus||''}
async function savePkg(){var j=await api('/api/pc/channel-update',{tableId:parseInt($('pkform').dataset.table),customerName:$('pcn').value,customerPhone:$('pcp').value,customerAddress:$('pca').value,courierName:$('couriers').value,deliveryStatus:$('pst').value});msg(j.note);$('pkform').style.display='none';loadPackages()}
async function pkgReport(){var j=await api('/api/pc/package-report');$('pkreport').innerHTML=j.orders.map(function(o){return '<div class="row"><span>#'+o.id+' '+esc(o.customerName)+' • '+esc(o.courierName)+' • '+(o.deliveredAt||'').replace('T',' ').slice(0,16)+'</span><span>'+tl(o.totalAmount)+' '+o.payments.map(function(p){return esc(p.paymentType)+' '+tl(p.amount)}).join(', ')+'</span></div>'}).join('')||'<p>Teslim edilen paket yok.</p>'}
function mpost(p,b){return post(p,Object.assign({managementToken:MT},b||{}))}
async function mLogin(){var j=await post('/api/pc/manage-login',{username:$('mu').value.trim(),password:$('mp').value});MT=j.managementToken;$('mp').value='';msg(j.displayName+' ('+j.role+')');mState()}
async function mState(){var j=await mpost('/api/pc/manage-state');var s=j.summary;$('mlogin').style.display='none';$('mbody').style.display='block';
 $('msum').textContent='Ürün '+s.products+' • Kurye '+s.onlineCouriers+' • Bugün '+s.todaySales+' satış '+tl(s.todayNet)+' • Açık masa '+s.openTables;
 $('mprods').innerHTML=j.products.map(function(p){return '<div class="row" data-id="'+p.id+'"><input value="'+esc(p.name)+'"><input value="'+esc(p.category)+'" list="mcats"><input value="'+p.price+'" inputmode="decimal"><button onclick="mProduct(this)">KAYDET</button><span>'+esc(p.stock)+' '+esc(p.unit)+'</span><input placeholder="+/- stok" inputmode="decimal"><button onclick="mStock(this)">STOK</button></div>'}).join('');
 $('mcats').innerHTML=j.menuCategories.map(function(c){return '<option value="'+esc(c)+'">'}).join('');$('mcour').innerHTML=j.couriers.map(function(c){return '<div>'+esc(c.name)+' '+esc(c.phone)+'</div>'}).join('')}
async function mProduct(b){var r=b.parentNode,i=r.querySelectorAll('input');var j=await mpost('/api/pc/manage-product',{productId:parseInt(r.dataset.id),name:i[0].value,category:i[1].value,price:parseFloat(i[2].value.replace(',','.'))||0});msg(j.message);mState()}
async function mStock(b){var r=b.parentNode,i=r.querySelectorAll('input');var j=await mpost('/api/pc/manage-stock',{productId:parseInt(r.dataset.id),delta:parseFloat(i[3].value.replace(',','.'))||0});msg(j.message);mState()}
async function mCourier(){var j=await mpost('/api/pc/manage-courier',{name:$('mcn').value,phone:$('mcp').value});$('mcn').value='';$('mcp').value='';msg(j.message);mState()}
async function mLogout(){await mpost('/api/pc/manage-logout');MT='';$('mlogin').style.display='block';$('mbody').style.display='none'}
document.addEventListener('DOMContentLoaded',function(){if(T)loadTemplates().catch(function(){})});
""";

    /// <summary>
    /// Waiter page, with style and script joined into one HTML string. The element ids here are
    /// looked up by WebScript through $(), so renaming one means changing the script as well.
    /// show() skips ids missing from the page, which lets this page leave out #pcpanel. The theme
    /// colour matches ManifestJson.
    /// </summary>
    private const string WaiterHtml = """
<!DOCTYPE html>
<html lang="tr"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1"><meta name="theme-color" content="#c81e2d"><title>GALRELIX Garson</title><link rel="manifest" href="/manifest.json"><link rel="icon" href="/app-icon.png"><link rel="apple-touch-icon" href="/app-icon.png"><style>
""" + WebStyle + "</style></head><body>\n" + """
<div id="msg" class="msg"></div>
<div id="login" class="box"><h2>GALRELIX GARSON</h2><input id="lu" placeholder="Kullanıcı adı" autocomplete="username"><input id="lp" type="password" placeholder="Şifre" autocomplete="current-password"><button class="main" onclick="login()">GİRİŞ</button></div>
<div id="home"><div class="bar"><span id="who"></span><span><button onclick="logout()">ÇIKIŞ</button></span></div><div id="calls"></div><div id="sections"></div><div id="tables" class="grid"></div></div>
<div id="table"><div class="bar"><button onclick="home()">&larr; MASALAR</button><b id="tname"></b></div><div id="tinfo" class="box"></div><div id="titems" class="box"></div>
<div class="box"><input id="tnote" placeholder="Adisyon notu"><button onclick="act('/api/order-note',{orderNote:$('tnote').value})">NOTU KAYDET</button></div>
<div id="cats"></div><div id="prods" class="grid"></div><div id="cart" class="box"></div><button id="sendorder" class="main" onclick="sendOrder()">SİPARİŞİ KAYDET</button>
<div class="box"><button onclick="act('/api/send-kitchen')">MUTFAĞA GÖNDER</button><button onclick="act('/api/print-bill')">HESAP YAZDIR</button><button onclick="act('/api/bill-request')">HESAP İSTE</button></div>
<div id="paybox" class="box"><select id="paytype"><option>Nakit</option><option>Kredi Kartı</option><option>Yemek Çeki</option></select><input id="payamt" inputmode="decimal" placeholder="Tutar (boş = kalanın tamamı)"><button class="main" onclick="pay()">ÖDEME AL</button></div></div>
<div id="opts" class="dlg"></div>
""" + "\n<script>\n" + WebScript + "\n</script></body></html>";

    /// <summary>
    /// Ek Kasa page: the same base elements as the waiter page plus the ids PcScript uses (tpl,
    /// wcode, wout, pcpanel, pkg, wgh, mgmt, pkform, mlogin, mbody and others). WebScript comes
    /// first, so PcScript's top-level PCSEL assignment and its DOMContentLoaded handler run after
    /// WebScript's own. The theme colour matches PcManifestJson.
    /// </summary>
    private const string PcWaiterHtml = """
<!DOCTYPE html>
<html lang="tr"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1"><meta name="theme-color" content="#143c8c"><title>GALRELIX Ek Kasa</title><link rel="manifest" href="/pc-manifest.json"><link rel="icon" href="/pc-app-icon.png"><link rel="apple-touch-icon" href="/pc-app-icon.png"><style>
""" + WebStyle + "</style></head><body>\n" + """
<div id="msg" class="msg"></div>
<div id="login" class="box"><h2>GALRELIX GARSON</h2><input id="lu" placeholder="Kullanıcı adı" autocomplete="username"><input id="lp" type="password" placeholder="Şifre" autocomplete="current-password"><button class="main" onclick="login()">GİRİŞ</button></div>
<div id="home"><div class="bar"><span id="who"></span><span><button onclick="channel('Hızlı Satış')">HIZLI SATIŞ</button><button onclick="channel('Paket Satış')">PAKET</button><button onclick="panel('pkg')">SİPARİŞLER</button><button onclick="panel('wgh')">TARTIM</button><button onclick="panel('mgmt')">YÖNETİM</button><button onclick="logout()">ÇIKIŞ</button></span></div><div id="calls"></div><div id="sections"></div><div id="tables" class="grid"></div></div>
<div id="table"><div class="bar"><button onclick="home()">&larr; MASALAR</button><b id="tname"></b></div><div id="tinfo" class="box"></div><div id="titems" class="box"></div><div class="box"><button onclick="multi(false)">SEÇİLENLERİ İPTAL</button><button onclick="multi(true)">SEÇİLENLERİ İADE</button></div>
<div class="box"><input id="tnote" placeholder="Adisyon notu"><button onclick="act('/api/order-note',{orderNote:$('tnote').value})">NOTU KAYDET</button></div>
<div id="cats"></div><div id="prods" class="grid"></div><div id="cart" class="box"></div><button id="sendorder" class="main" onclick="sendOrder()">SİPARİŞİ KAYDET</button>
<div class="box"><button onclick="act('/api/send-kitchen')">MUTFAĞA GÖNDER</button><button onclick="act('/api/print-bill')">HESAP YAZDIR</button><button onclick="act('/api/bill-request')">HESAP İSTE</button><br><select id="tpl" onfocus="loadTemplates().catch(function(){})"><option value="-1">ANA FİŞ ŞABLONU</option></select><button onclick="browserPrint()">TARAYICIDA YAZDIR</button><button onclick="act('/api/print-bill',route())">ANA KASADA YAZDIR</button><button onclick="act('/api/pc/package-print',route())">PAKET FİŞİ</button>
<br><button onclick="weighSave()">TARTIM FİŞİ KAYDET</button><input id="wcode" inputmode="numeric" placeholder="14 haneli tartım barkodu"><button onclick="weighClaim()">BARKODU OKUT</button><div id="wout"></div></div>
<div id="paybox" class="box"><select id="paytype"><option>Nakit</option><option>Kredi Kartı</option><option>Yemek Çeki</option></select><input id="payamt" inputmode="decimal" placeholder="Tutar (boş = kalanın tamamı)"><button class="main" onclick="pay()">ÖDEME AL</button></div></div>
<div id="opts" class="dlg"></div>
<div id="pcpanel"><div class="bar"><button onclick="home()">&larr; MASALAR</button></div>
<div id="pkg" class="box"><button onclick="loadPackages()">YENİLE</button><button onclick="pkgReport()">PAKET RAPORU</button><div id="pklist"></div>
<div id="pkform" style="display:none"><input id="pcn" placeholder="Müşteri adı"><input id="pcp" placeholder="Telefon"><input id="pca" placeholder="Adres"><select id="couriers"></select><select id="pst"><option value="">Durum değişmesin</option><option>Mutfakta</option><option>Hazır</option><option>Yolda</option><option>Teslim Edildi</option></select><button class="main" onclick="savePkg()">KAYDET</button></div><div id="pkreport"></div></div>
<div id="wgh" class="box"><button onclick="scale()">TERAZİ OKU</button> <span id="scale"></span><br><input id="wpcode" inputmode="numeric" placeholder="Tartım barkodu"><button onclick="weighPrint()">ANA KASADA YAZDIR</button></div>
<div id="mgmt" class="box"><div id="mlogin"><input id="mu" placeholder="Patron / Yönetici kullanıcı adı"><input id="mp" type="password" placeholder="Şifre"><button class="main" onclick="mLogin()">YÖNETİM GİRİŞİ</button></div>
<div id="mbody" style="display:none"><button onclick="mLogout()">YÖNETİMDEN ÇIK</button><div id="msum"></div><datalist id="mcats"></datalist><div id="mprods"></div><h4>Kuryeler</h4><div id="mcour"></div><input id="mcn" placeholder="Kurye adı"><input id="mcp" placeholder="Telefon"><button onclick="mCourier()">KURYE EKLE</button></div></div></div>
""" + "\n<script>\n" + WebScript + "\n" + PcScript + "\n</script></body></html>";

    /// <summary>
    /// Waiter manifest. start_url and the icon path are both served by this server (Route and
    /// HandleClient). Scope "/" covers both pages.
    /// </summary>
    private const string ManifestJson = """
{"name":"GALRELIX Garson","short_name":"Garson","start_url":"/garson","scope":"/","display":"standalone","background_color":"#f3f3f3","theme_color":"#c81e2d","icons":[{"src":"/app-icon.png","sizes":"192x192","type":"image/png","purpose":"any"}]}
""";

    /// <summary>
    /// Same shape as ManifestJson but for /pc, with its own name, colour and icon, so the two
    /// installed apps stay apart.
    /// </summary>
    private const string PcManifestJson = """
{"name":"GALRELIX Ek Kasa","short_name":"Ek Kasa","start_url":"/pc","scope":"/","display":"standalone","background_color":"#f3f3f3","theme_color":"#143c8c","icons":[{"src":"/pc-app-icon.png","sizes":"192x192","type":"image/png","purpose":"any"}]}
""";

    /// <summary>
    /// Network-first. A GET outside /api/ is fetched live and a copy is stored; the cache is read
    /// only when that fetch fails. A failing addAll is swallowed so install still completes.
    /// skipWaiting and clients.claim let a new worker take over open pages without a reload.
    /// Because every successful fetch overwrites the stored copy, editing a page does not require
    /// changing CACHE.
    /// </summary>
    private const string ServiceWorkerJs = """
const CACHE='galrelix-garson-v1';
const SHELL=['/garson','/pc','/manifest.json','/pc-manifest.json','/app-icon.png','/pc-app-icon.png'];
self.addEventListener('install',e=>{e.waitUntil(caches.open(CACHE).then(c=>c.addAll(SHELL)).catch(()=>{}));self.skipWaiting();});
self.addEventListener('activate',e=>{e.waitUntil(self.clients.claim());});
// /api/* is never cached: orders and payments always go to the main register.
self.addEventListener('fetch',e=>{const u=new URL(e.request.url);if(e.request.method!=='GET'||u.pathname.startsWith('/api/'))return;
e.respondWith(fetch(e.request).then(r=>{const c=r.clone();caches.open(CACHE).then(x=>x.put(e.request,c));return r;}).catch(()=>caches.match(e.request)));});
""";

    // 192x192 düz renkli PNG simgeler.
    private const string AppIconPngBase64 = "iVBORw0KGgoAAAANSUhEUgAAAMAAAADACAIAAADdvvtQAAABw0lEQVR42u3SQQ0AIAwEwSqpA/xbwFWxQNofzGUVXCZ2LqlduEAACSABJIAkgASQABJAEkACSAAJIAkgASSABJAEkAASQAJIAEkACSABJIAkgASQABJAEkACSAAJIAkgASSABJAAkgASQAJIAEkACSABJIAkgASQABJAEkACSAAJIAkgASSALqs/BhBAAAEEEEAAAQQQQAABBBBAAAEEEEAAAQQQQAABBBBAAAEEEEAAAQQQQAABBBBAAAEEEEAAAQQQQAABBBBAAAEEEEAAAQQQQAABBBBAAAEEEEAAAQQQQAABBBBAAAEEEEAAAQQQQAABBBBAAAEEEEAAAQQQQAABBBBAAAEEEEAAAQQQQAABBBBAAAEEEEAAAQQQQAABBBBAAAEEEEAAAQQQQAABBBBAAAEEEEAAAQQQQAABBBBAAAEEEEAAAQQQQAABBBBAAAEEEEAAAQQQQAABBBBAAOn1ABJAAkgACSAJIAEkgASQBJAAEkACSAJIAAkgASQBJIAEkAASQBJAAkgACSAJIAEkgASQBJAAEkACSAJIAAkgASSAJIAEkAASQBJAAkgACSAJIAEkgASQBJAAEkACSAJIsw6dZRAkEjy1ogAAAABJRU5ErkJggg==";

    /// <summary>
    /// Decoded on every request for /pc-app-icon.png; this is the icon named in PcManifestJson and
    /// PcWaiterHtml.
    /// </summary>
    private const string PcAppIconPngBase64 = "iVBORw0KGgoAAAANSUhEUgAAAMAAAADACAIAAADdvvtQAAABwklEQVR42u3SQQ0AIAwEwYqoHCTiuVgg7Q/msgouE7m21C5cIIAEkAASQBJAAkgACSAJIAEkgASQBJAAEkACSAJIAAkgASSAJIAEkAASQBJAAkgACSAJIAEkgASQBJAAEkACSABJAAkgASSAJIAEkAASQBJAAkgACSAJIAEkgASQBJAAEkCX1R8DCCCAAAIIIIAAAggggAACCCCAAAIIIIAAAggggAACCCCAAAIIIIAAAggggAACCCCAAAIIIIAAAggggAACCCCAAAIIIIAAAggggAACCCCAAAIIIIAAAggggAACCCCAAAIIIIAAAggggAACCCCAAAIIIIAAAggggAACCCCAAAIIIIAAAggggAACCCCAAAIIIIAAAggggAACCCCAAAIIIIAAAggggAACCCCAAAIIIIAAAggggAACCCCAAAIIIIAAAggggAACCCCAAAIIIIAAAggggAACCCCA9HoACSABJIAEkASQABJAAkgCSAAJIAEkASSABJAAkgASQAJIAAkgCSABJIAEkASQABJAAkgCSAAJIAEkASSABJAAEkASQAJIAAkgCSABJIAEkASQABJAAkgCSAAJIAEkAaRZB5I2GG2sFtxXAAAAAElFTkSuQmCC";
}
