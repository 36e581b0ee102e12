/*
 * Builds one admin-only HTML page of guest cards, two 95 × 68 mm cards across, and hands it back
 * as a text result. PageAsync loads the active guests, optionally narrowed by an ids query, and
 * writes each guest twice: once as visible card markup and once as data-* attributes on the card
 * element. The inline Script reads those attributes to draw the same card onto a canvas for PNG,
 * PDF and share, and fills each QR box from its data-qr value. The login mode decides on both the
 * card and in WhatsAppText whether a personal code link, a login name or blank fields to write in
 * appear. FileName and WhatsAppUrl supply each card's download name and its prepared message link.
 */
using System.Globalization;
using System.Text;
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Moments;

/// <summary>One page of cut-out cards for the guests (/moments/karten), made to be printed on thin card stock and cut out, each with the QR code that points at the right place.
/// Each card can also be drawn onto a canvas in the browser and saved as a picture or PDF, or shared, so sending a family is a single tap instead of
/// saving a file and finding it again. Tokens only go to administrators.</summary>
public static class MomentsCards
{
    // An address (host + "/moments") longer than this is set in smaller type on the card, so a long
    // host (a cloud subdomain) doesn't run into the QR code.
    private const int LongAddress = 28; // characters

    /// <summary>
    /// Appends everything to one StringBuilder in document order: the head and sticky bar, then one
    /// slot per guest, then the empty-list note and the scripts, and returns it uncached.
    /// </summary>
    public static async Task<PluginResult> PageAsync(IPluginContext ctx, CancellationToken ct)
    {
        // A non-admin, or a request with no user, gets the same NotFound result as a missing page,
        // so nothing about the cards is served to them.
        if (ctx.User?.IsAdmin != true) return PluginResult.NotFound();

        var store = new MomentsStore(ctx.Data);
        // NumberStyles.None rejects signs and spaces, and anything that fails to parse becomes 0
        // and is dropped. For example "3,x,,7,-2" gives {3, 7}. An empty or absent ids value gives
        // an empty set, which means no filter.
        HashSet<long> only = ctx.Request.Q("ids").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0L)
            .Where(id => id > 0).ToHashSet();
        // Inactive guests are always left out. If ids were given but none of them match an active
        // guest, the list is empty and the page shows the "none" note.
        List<Guest> guests = [.. (await store.GuestsAsync(ct)).Where(g => g.Active && (only.Count == 0 || only.Contains(g.Id)))];

        string origin = ctx.Site.Origin.TrimEnd('/');
        string host = Uri.TryCreate(origin, UriKind.Absolute, out var o) ? o.Host : origin;
        string ev = MomentsSettings.Event(ctx);
        string mode = MomentsSettings.Mode(ctx);
        // Any mode other than "password" counts as a code mode, so "code", "both" and unknown
        // values all print codes and personal links.
        bool codes = mode != "password";

        // Takes the first subtag of the locale, so "de-CH" becomes "de". A null or empty locale
        // falls back to "de".
        string lang = (ctx.Locale ?? "").Split('-')[0] is { Length: > 0 } l ? l : "de";
        // The data-l-* labels on body are what the script uses for the canvas labels and the
        // fallback file name, so they must stay in step with the keys it reads (lCode, lUser,
        // lPass, lScan, lFile).
        var sb = new StringBuilder("<!doctype html><html lang=\"").Append(M.H(lang)).Append("\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>")
            .Append(ctx.T("moments.cards.title")).Append(" – ").Append(M.H(ev))
            .Append("</title><style>").Append(Css).Append("</style></head>")
            .Append("<body data-l-code=\"").Append(M.H(ctx.T("moments.cards.code"))).Append("\" data-l-user=\"").Append(M.H(ctx.T("moments.login.user")))
            .Append("\" data-l-pass=\"").Append(M.H(ctx.T("moments.login.password"))).Append("\" data-l-scan=\"").Append(M.H(ctx.T("moments.cards.scan")))
            .Append("\" data-l-file=\"").Append(M.H(ctx.T("moments.cards.file"))).Append("\">")
            .Append("<div class=\"bar\"><span><strong>").Append(ctx.T("moments.cards.title")).Append("</strong> · ").Append(M.Count(ctx, guests.Count, "moments.count.household.")).Append(" · ").Append(ctx.T("moments.cards.howTo")).Append("</span>")
            .Append("<button type=\"button\" id=\"print\">").Append(ctx.T("moments.cards.printAll")).Append("</button></div><div class=\"cards\">");

        foreach (Guest g in guests)
        {
            // In code modes the QR and the link carry the guest's own Code. In password mode every
            // card points at the same entry address.
            string link = codes ? origin + "/moments/z/" + g.Code : origin + "/moments";
            string lead = ctx.T(codes ? "moments.cards.leadCode" : "moments.cards.leadPassword");
            // The data-* attributes repeat what the card shows so that draw() can rebuild it
            // without reading the layout. data-code is empty when codes are off and data-login is
            // empty in "code" mode, and draw() decides which label/value pairs to paint from
            // exactly these empty or filled values.
            sb.Append("<div class=\"slot\"><section class=\"card\" data-card data-ev=\"").Append(M.H(ev)).Append("\" data-name=\"").Append(M.H(g.Name))
              .Append("\" data-url=\"").Append(M.H(host + "/moments")).Append("\" data-link=\"").Append(M.H(link))
              .Append("\" data-code=\"").Append(codes ? M.H(g.CodeShown) : "").Append("\" data-login=\"").Append(mode != "code" ? M.H(g.Login) : "")
              .Append("\" data-mode=\"").Append(mode).Append("\" data-lead=\"").Append(M.H(lead)).Append("\" data-file=\"").Append(M.H(FileName(ctx, g.Name))).Append("\">")
              .Append("<div class=\"text\"><p class=\"ev\">").Append(M.H(ev)).Append("</p><h2>").Append(M.H(g.Name)).Append("</h2><p class=\"lead\">").Append(lead)
              .Append("</p><p class=\"url").Append(host.Length + "/moments".Length > LongAddress ? " long" : "").Append("\">").Append(M.H(host)).Append("<wbr>").Append("/moments").Append("</p>");
            if (codes) sb.Append("<p class=\"code\"><span>").Append(ctx.T("moments.cards.code")).Append("</span> ").Append(M.H(g.CodeShown)).Append("</p>");
            if (mode != "code")
            {
                // A login row appears when the guest has a login, or in password mode as a blank
                // line to fill in. In "both" mode a guest without a login gets no login row.
                if (g.Login.Length > 0 || !codes)
                    sb.Append("<p class=\"login\"><span>").Append(ctx.T("moments.login.user")).Append("</span> ")
                      .Append(g.Login.Length > 0 ? M.H(g.Login) : "________________").Append("</p>");
            }
            // In password mode the password is never printed; the card always gets an underscored
            // blank to write it in by hand.
            if (!codes) sb.Append("<p class=\"login\"><span>").Append(ctx.T("moments.login.password")).Append("</span> ________________</p>");
            // The QR box holds only the link in data-qr; the script puts the SVG in it. If the QR
            // library is missing, the box stays empty on screen and the canvas copies have no code
            // either.
            sb.Append("</div><div class=\"qrbox\"><div class=\"qr\" data-qr=\"").Append(M.H(link)).Append("\" role=\"img\" aria-label=\"")
              .Append(ctx.T(codes ? "moments.cards.qrLink" : "moments.cards.qrAddress")).Append("\"></div><p class=\"scan\">").Append(ctx.T("moments.cards.scan")).Append("</p></div></section>")
              .Append("<div class=\"tools\">").Append("<button type=\"button\" data-png>").Append(ctx.T("moments.cards.png")).Append("</button>")
              .Append("<button type=\"button\" data-pdf>PDF</button>")
              .Append("<button type=\"button\" data-share hidden>").Append(ctx.T("moments.cards.share")).Append("</button>")
              .Append("<a href=\"").Append(M.H(WhatsAppUrl(ctx, g))).Append("\" target=\"_blank\" rel=\"noopener\">WhatsApp</a></div></div>");
        }

        // The note is appended inside the cards grid, which is closed on the next line.
        if (guests.Count == 0) sb.Append("<p>").Append(ctx.T("moments.cards.none")).Append("</p>");
        // The QR library is loaded before the inline script, because the script calls qrcode as
        // soon as it runs and checks typeof qrcode before every use.
        sb.Append("</div><script src=\"/_content/NorreRo.Shared.Web/lib/qrcode/qrcode.min.js\"></script><script>").Append(Script).Append("</script></body></html>");
        // The page carries every guest's personal link and code, so it is sent with no-store and
        // noindex.
        return PluginResult.Text(sb.ToString(), "text/html; charset=utf-8")
            .WithHeader("Cache-Control", "no-store").WithHeader("X-Robots-Tag", "noindex");
    }

    // ---------------------------------------------------------------------
    // The file name for a guest's card: the translated word, a dash and the name — in the language of whoever is picking up the page, not of the guest.
    // ---------------------------------------------------------------------
    internal static string FileName(IPluginContext ctx, string name)
    {
        // Composing first keeps letters such as "ü" as one letter instead of a base letter plus a
        // mark that would turn into a dash. Every character that is not a letter or digit becomes
        // '-', so "Anna & Ben Müller" becomes "Anna---Ben-Müller".
        string f = new string([.. name.Normalize(NormalizationForm.FormC).Select(c => char.IsLetterOrDigit(c) ? c : '-')]);
        while (f.Contains("--", StringComparison.Ordinal)) f = f.Replace("--", "-", StringComparison.Ordinal);
        f = f.Trim('-');
        // The name part is cut to at most 40 characters. A name made only of symbols is trimmed to
        // nothing and uses the fileGuest text, so the result always has a second part after the
        // dash.
        return ctx.T("moments.cards.file") + "-" + (f.Length > 0 ? f[..Math.Min(f.Length, 40)] : ctx.T("moments.cards.fileGuest"));
    }

    // ---------------------------------------------------------------------
    // The shareable message, with the one-tap link (or the address and password where codes are off) in it.
    // ---------------------------------------------------------------------
    public static string WhatsAppText(IPluginContext ctx, Guest g)
    {
        // Uses the same origin trimming and mode test as PageAsync, so the link in the message
        // matches the one in the card's QR code.
        string origin = ctx.Site.Origin.TrimEnd('/');
        string mode = MomentsSettings.Mode(ctx);
        var sb = new StringBuilder(ctx.T("moments.hello", g.Name)).Append("\n\n");
        // In code modes the message gives the personal /moments/z/ link with the raw Code,
        // followed by the CodeShown form for typing. In "both" mode the login is added only when
        // the guest has one.
        if (mode != "password")
        {
            sb.Append(ctx.T("moments.wa.code", MomentsSettings.Event(ctx))).Append('\n').Append(origin).Append("/moments").Append("/z/").Append(g.Code).Append("\n\n")
              .Append(ctx.T("moments.wa.tap")).Append('\n').Append(ctx.T("moments.wa.yourCode")).Append(' ').Append(g.CodeShown);
            if (mode == "both" && g.Login.Length > 0) sb.Append('\n').Append(ctx.T("moments.wa.orUser")).Append(' ').Append(g.Login);
        }
        else
        {
            // In password mode the message gives the plain address, the login or "…" when none is
            // set, and ends with the password label and nothing after it.
            sb.Append(ctx.T("moments.wa.password", MomentsSettings.Event(ctx))).Append('\n').Append(origin).Append("/moments").Append("\n\n")
              .Append(ctx.T("moments.login.user")).Append(": ").Append(g.Login.Length > 0 ? g.Login : "…").Append('\n')
              .Append(ctx.T("moments.login.password")).Append(": ");
        }
        // The Hosts text closes the message only in code modes; password-mode messages end at the
        // password label.
        if (mode != "password") sb.Append("\n\n").Append(MomentsSettings.Hosts(ctx));
        return sb.ToString();
    }

    /// <summary>
    /// EscapeDataString percent-encodes the whole message, including its line breaks as %0A, so it
    /// survives as the single text query value of the wa.me link.
    /// </summary>
    public static string WhatsAppUrl(IPluginContext ctx, Guest g) => "https://wa.me/?text=" + Uri.EscapeDataString(WhatsAppText(ctx, g));

    // ---------------------------------------------------------------------
    // Draws a card onto a canvas (1400 × 1000, landscape): the text, the address and the code boxes on the left, the QR code on the right.
    // The QR code comes out of qrcode.js itself, so the picture carries exactly the code the printout does.
    // ---------------------------------------------------------------------
    private const string Script = @"(function(){
var printBtn=document.getElementById('print');if(printBtn)printBtn.addEventListener('click',function(){window.print();});
function qrOf(text){if(typeof qrcode!=='function')return null;var q=qrcode(0,'M');q.addData(text);q.make();return q;}
document.querySelectorAll('[data-qr]').forEach(function(el){var q=qrOf(el.getAttribute('data-qr'));if(q)el.innerHTML=q.createSvgTag({cellSize:4,margin:0,scalable:true});});
var FONT='""Segoe UI"",system-ui,-apple-system,Roboto,Arial,sans-serif',MONO='ui-monospace,Consolas,""Courier New"",monospace';
function wrap(c,text,x,y,max,lh,maxLines){var words=(text||'').split(/\s+/),lines=[],line='';
 for(var i=0;i<words.length;i++){var t=line?line+' '+words[i]:words[i];if(line&&c.measureText(t).width>max){lines.push(line);line=words[i];}else line=t;}
 if(line)lines.push(line);if(lines.length>maxLines){lines=lines.slice(0,maxLines);lines[maxLines-1]+=' …';}
 lines.forEach(function(l){c.fillText(l,x,y,max);y+=lh;});return y;}
function spaced(c,v){if('letterSpacing' in c)c.letterSpacing=v;}
function fitFont(c,lines,max,from,to){for(var s=from;;s--){c.font='600 '+s+'px '+FONT;if(s<=to||lines.every(function(l){return c.measureText(l).width<=max;}))return s;}}
// the guest area's address: one line at 38px while it fits the left column, else smaller down to 28px, else two lines (host, then the path) down to 22px —
// a long host (a cloud subdomain) used to run under the QR code; fillText's maxWidth squeezes whatever is still too wide
function address(c,u,x,y,max){fitFont(c,[u],max,38,28);if(c.measureText(u).width<=max){c.fillText(u,x,y,max);return y+96;}
 var cut=u.lastIndexOf('/'),lines=cut>0?[u.slice(0,cut),u.slice(cut)]:[u],lh=Math.round(fitFont(c,lines,max,30,22)*1.2);
 lines.forEach(function(l,i){c.fillText(l,x,y+i*lh,max);});return y+(lines.length-1)*lh+96;}
function draw(card){var d=card.dataset,W=1400,H=1000,cv=document.createElement('canvas');cv.width=W;cv.height=H;var c=cv.getContext('2d');
 c.fillStyle='#fff';c.fillRect(0,0,W,H);c.strokeStyle='#e4d8c8';c.lineWidth=6;c.strokeRect(24,24,W-48,H-48);
 // the left column ends 48px before the QR code (it starts at W-96-440 = 864); a name with a word wider than the column (""Mustermann-Schneider"") is
 // drawn smaller, down to 52px, instead of running under the code
 var x=96,y=d.mode==='password'||d.login?175:205,col=720;c.textBaseline='alphabetic';
 c.fillStyle='#a07d4a';c.font='600 30px '+FONT;spaced(c,'6px');c.fillText((d.ev||'').toUpperCase(),x,y,col);spaced(c,'0px');
 y+=92;c.fillStyle='#2b211b';var ns=fitFont(c,(d.name||'').split(/\s+/),col,76,52);y=wrap(c,d.name||'',x,y,col,Math.round(ns*1.13),2);
 y+=14;c.fillStyle='#5b4d43';c.font='32px '+FONT;
 y=wrap(c,d.lead||'',x,y,col,44,3);
 y+=12;c.fillStyle='#2b211b';y=address(c,d.url||'',x,y,col);
 function pair(label,value,mono){c.fillStyle='#8a7d72';c.font='26px '+FONT;spaced(c,'4px');c.fillText(label.toUpperCase(),x,y);var lw=c.measureText(label.toUpperCase()).width;spaced(c,mono?'6px':'0px');
  c.fillStyle='#2b211b';c.font=(mono?'700 62px '+MONO:'600 46px '+FONT);c.fillText(value,x+lw+26,y+(mono?6:2),Math.max(col-lw-26,1));spaced(c,'0px');y+=mono?92:70;}
 var L=document.body.dataset;if(d.code)pair(L.lCode||'Code',d.code,true);
 if(d.login||d.mode==='password')pair(L.lUser||'',d.login||'________________',false);
 if(d.mode==='password')pair(L.lPass||'','________________',false);
 var q=qrOf(d.link||''),size=440,qx=W-96-size,qy=(H-size)/2-30;
 if(q){var n=q.getModuleCount(),m=size/n;c.fillStyle='#2b211b';for(var r=0;r<n;r++)for(var k=0;k<n;k++)if(q.isDark(r,k))c.fillRect(Math.floor(qx+k*m),Math.floor(qy+r*m),Math.ceil(m),Math.ceil(m));}
 c.fillStyle='#8a7d72';c.font='26px '+FONT;c.textAlign='center';c.fillText(L.lScan||'',qx+size/2,qy+size+52);c.textAlign='left';
 return cv;}
function blobOf(cv,type,q){return new Promise(function(res){cv.toBlob(res,type,q);});}
function save(blob,name){var a=document.createElement('a');a.href=URL.createObjectURL(blob);a.download=name;document.body.appendChild(a);a.click();setTimeout(function(){URL.revokeObjectURL(a.href);a.remove();},1500);}
function pdf(jpeg,w,h){var enc=new TextEncoder(),parts=[],len=0,off=[];function put(x){var b=typeof x==='string'?enc.encode(x):x;parts.push(b);len+=b.length;}
 var pw=(95*72/25.4).toFixed(2),ph=(68*72/25.4).toFixed(2);put('%PDF-1.4\n');
 function obj(i,body){off[i]=len;put(i+' 0 obj\n'+body+'\nendobj\n');}
 obj(1,'<< /Type /Catalog /Pages 2 0 R >>');obj(2,'<< /Type /Pages /Kids [3 0 R] /Count 1 >>');
 obj(3,'<< /Type /Page /Parent 2 0 R /MediaBox [0 0 '+pw+' '+ph+'] /Resources << /XObject << /Im0 4 0 R >> >> /Contents 5 0 R >>');
 off[4]=len;put('4 0 obj\n<< /Type /XObject /Subtype /Image /Width '+w+' /Height '+h+' /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length '+jpeg.length+' >>\nstream\n');put(jpeg);put('\nendstream\nendobj\n');
 var content='q '+pw+' 0 0 '+ph+' 0 0 cm /Im0 Do Q';obj(5,'<< /Length '+content.length+' >>\nstream\n'+content+'\nendstream');
 var xref=len,t='xref\n0 6\n0000000000 65535 f \n';for(var i=1;i<=5;i++)t+=String(off[i]).padStart(10,'0')+' 00000 n \n';
 put(t+'trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n'+xref+'\n%%EOF\n');return new Blob(parts,{type:'application/pdf'});}
document.querySelectorAll('.slot').forEach(function(slot){var card=slot.querySelector('[data-card]'),name=card.dataset.file||document.body.dataset.lFile||'card';
 slot.querySelector('[data-png]').addEventListener('click',function(){blobOf(draw(card),'image/png').then(function(b){save(b,name+'.png');});});
 slot.querySelector('[data-pdf]').addEventListener('click',function(){var cv=draw(card);blobOf(cv,'image/jpeg',0.92).then(function(b){return b.arrayBuffer();}).then(function(buf){save(pdf(new Uint8Array(buf),cv.width,cv.height),name+'.pdf');});});
 var share=slot.querySelector('[data-share]');
 if(navigator.canShare&&navigator.canShare({files:[new File([new Blob(['x'],{type:'image/png'})],'x.png',{type:'image/png'})]})){share.hidden=false;
  share.addEventListener('click',function(){blobOf(draw(card),'image/png').then(function(b){var f=new File([b],name+'.png',{type:'image/png'});return navigator.share({files:[f],title:card.dataset.name||''});}).catch(function(){});});}
});
})();";

    /// <summary>
    /// With A4 and 10 mm margins the printable width is 190 mm, which is exactly two 95 mm cards
    /// once print sets the gap to 0. The 277 mm printable height takes four 68 mm rows (272 mm), so
    /// a sheet holds eight cards, and break-inside keeps each card whole. The same 95 × 68 mm size
    /// is the page size the script's pdf() writes, and its 1400 × 1000 canvas is close to that
    /// shape.
    /// </summary>
    private const string Css = @"@page{size:A4;margin:10mm}
*{box-sizing:border-box}
body{margin:0;font-family:""Josefin Sans"",""Segoe UI"",system-ui,sans-serif;color:#2b211b;background:#f4f1ec}
.bar{position:sticky;top:0;z-index:2;display:flex;gap:10px 18px;align-items:center;flex-wrap:wrap;padding:12px 18px;background:#fff;border-bottom:1px solid #ddd;font-size:14px}
.bar span{flex:1 1 320px}.bar button{margin-left:auto;font:inherit;font-weight:600;padding:8px 18px;border-radius:999px;border:0;background:#8f6747;color:#fff;cursor:pointer}
.cards{display:grid;grid-template-columns:repeat(2,95mm);justify-content:center;gap:0 14px;padding:12px 0}
.slot{break-inside:avoid;page-break-inside:avoid}
.card{width:95mm;height:68mm;background:#fff;border:1px dashed #b9b0a6;padding:6mm 5mm 5mm 7mm;display:grid;grid-template-columns:1fr 31mm;gap:4mm;align-items:center}
.ev{margin:0 0 1.5mm;font-size:8pt;letter-spacing:.18em;text-transform:uppercase;color:#a07d4a}
h2{margin:0 0 2mm;font-size:15pt;font-weight:600;line-height:1.15}
.lead{margin:0 0 2mm;font-size:8.5pt;line-height:1.35;color:#5b4d43}
.url{margin:0 0 1.5mm;font-size:9.5pt;font-weight:600;line-height:1.25;overflow-wrap:anywhere}.url.long{font-size:8pt}
.code{margin:0;font-family:ui-monospace,Consolas,monospace;font-size:14pt;font-weight:700;letter-spacing:.12em}
.login{margin:1mm 0 0;font-size:10pt;font-weight:600}
.code span,.login span{font-family:""Josefin Sans"",""Segoe UI"",sans-serif;font-size:7.5pt;font-weight:400;letter-spacing:.14em;text-transform:uppercase;color:#8a7d72;vertical-align:middle;margin-right:1.5mm}
.qrbox{text-align:center}.qr{width:30mm;height:30mm;margin:0 auto}.qr svg{width:100%;height:100%;display:block}
.scan{margin:1.5mm 0 0;font-size:6.5pt;color:#8a7d72;line-height:1.2}
.tools{display:flex;gap:6px;justify-content:center;padding:6px 0 14px}
.tools button,.tools a{font:inherit;font-size:13px;font-weight:600;padding:6px 14px;border-radius:999px;border:1px solid #c9b8a5;background:#fff;color:#6b4f37;cursor:pointer;text-decoration:none}
.tools button:hover,.tools a:hover{background:#f6efe7}
@media (max-width:420px){.cards{grid-template-columns:95mm}}
/* a phone narrower than a card (95 mm = 359 px): on the SCREEN the card takes the width and keeps its shape; the printout and the picture/PDF
   (drawn on a canvas of their own) are not touched */
@media screen and (max-width:400px){.cards{grid-template-columns:minmax(0,1fr);padding:12px}.card{width:100%;height:auto;aspect-ratio:95/68}}
@media print{body{background:#fff}.bar,.tools{display:none}.cards{padding:0;gap:0}}";
}
