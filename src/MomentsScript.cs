/*
 * Holds three browser scripts as C# string constants, each a self-running function that finds its
 * anchor element by a data attribute and returns early when that element or a needed browser API
 * is missing. Upload and Stage also set data-ready on their anchor, so a second copy of the same
 * block on one page does nothing. The page markup must provide every attribute they read, such as
 * the form action, its limits and its word table. The three scripts share no variables; each keeps
 * its own state inside its function.
 */
namespace NorreRo.Plugin.Moments;

/// <summary>
/// The small scripts the albums and galleries need — small as in "no framework".
///
/// Three things a guest does without a POST after every one.
/// Uploading: a photo is resized in the BROWSER with the canvas, so the upload is not 8 MB from a phone's camera but the 2048 px view
/// and the 640 px thumbnail it becomes anyway. A video goes up in parts and brings a poster frame.
/// Stepping from photo to photo by key or swipe, and giving a heart.
/// Infinite scroll: the gallery's next part is fetched instead of a page reload.
/// </summary>
public static class MomentsScript
{
    /// <summary>
    /// Upload works a queue one item at a time: next() shifts an item and sets busy, and every path
    /// ends in busy=false followed by next(), through success or fail(). scale() never enlarges an
    /// image and keeps each side at least one pixel; a 4000×3000 photo at edge 2048 gives s=0.512,
    /// which is 2048×1536. When decoding fails, only JPEG, PNG or WebP within data-max is sent, as
    /// the original alone. A video first asks vstart for an id and a chunk size; the default of
    /// 6291456 splits a 20 MB file into 4 parts. Each part is retried up to four times, waiting 1.5
    /// s, then 3 s, and so on.
    /// </summary>
    public const string Upload = @"<script>(function(){var f=document.querySelector('form[data-mo-up]');if(!f||f.dataset.ready)return;f.dataset.ready='1';
var inp=f.querySelector('input[type=file]'),tiles=f.querySelector('.mo-up-tiles'),status=f.querySelector('.mo-up-status'),done=document.querySelector('.mo-up-done'),max=+f.getAttribute('data-max')||0,vmax=+f.getAttribute('data-max-video')||0;
if(!window.FormData||!window.XMLHttpRequest||!window.Promise)return;var W={};try{W=JSON.parse(f.getAttribute('data-mo-words')||'{}');}catch(e){}function w(k,n){return String(W[k]||k).replace('{0}',n);}
var queue=[],busy=false,ok=0,bad=0,pending=false,plain=/^image\/(jpeg|png|webp)$/;
function say(){var left=queue.length+(busy?1:0);status.textContent=left?w(left===1?'left1':'leftN',left):(ok?(w(ok===1?'done1':'doneN',ok)+(pending?' '+w('pending'):'. '+w('thanks'))):'')+(bad?(' '+w(bad===1?'bad1':'badN',bad)):'');if(!left&&ok&&done)done.hidden=false;}
function viaImg(file){return new Promise(function(res,rej){var u=URL.createObjectURL(file),i=new Image();i.onload=function(){res({src:i,w:i.naturalWidth,h:i.naturalHeight,close:function(){URL.revokeObjectURL(u);}});};i.onerror=function(){URL.revokeObjectURL(u);rej(new Error('img'));};i.src=u;});}
function decode(file){if(!window.createImageBitmap)return viaImg(file);
return createImageBitmap(file,{imageOrientation:'from-image'}).catch(function(){return createImageBitmap(file);}).then(function(b){return{src:b,w:b.width,h:b.height,close:function(){if(b.close)b.close();}};}).catch(function(){return viaImg(file);});}
function scale(d,edge,q){return new Promise(function(res){var s=Math.min(1,edge/Math.max(d.w,d.h)),c=document.createElement('canvas');c.width=Math.max(1,Math.round(d.w*s));c.height=Math.max(1,Math.round(d.h*s));
var g=c.getContext('2d');g.imageSmoothingQuality='high';g.drawImage(d.src,0,0,c.width,c.height);c.toBlob(function(b){res(b?{blob:b,w:c.width,h:c.height}:null);},'image/jpeg',q);});}
function prepare(file){return decode(file).then(function(d){return scale(d,2048,0.86).then(function(v){return scale(d,640,0.8).then(function(t){d.close();if(!v||!t)throw new Error('canvas');return{view:v,thumb:t};});});});}
var errs=document.createElement('ul');errs.className='mo-up-errs';status.parentNode.insertBefore(errs,status.nextSibling);
window.addEventListener('beforeunload',function(e){if(busy||queue.length){e.preventDefault();e.returnValue='x';}});
function fail(it,msg){bad++;it.tile.classList.add('bad');var m=document.createElement('span');m.className='mo-up-err';m.textContent=msg;it.tile.appendChild(m);
var li=document.createElement('li');li.textContent=(it.file.name&&msg.indexOf(it.file.name)<0?it.file.name+': ':'')+msg;errs.appendChild(li);busy=false;next();}
function isVideo(file){return /^video\//.test(file.type||'')||/\.(mp4|mov|m4v|webm|qt)$/i.test(file.name||'');}
function poster(file){return new Promise(function(res){var u=URL.createObjectURL(file),v=document.createElement('video'),done=false,drawn=false,k=0;
v.muted=true;v.defaultMuted=true;v.setAttribute('muted','');v.playsInline=true;v.setAttribute('playsinline','');v.setAttribute('webkit-playsinline','');v.preload='auto';
v.style.cssText='position:fixed;left:-10000px;top:0;width:4px;height:4px;opacity:0;pointer-events:none';
function end(r){if(done)return;done=true;clearTimeout(t);clearTimeout(k);try{v.pause();v.removeAttribute('src');v.load();}catch(e){}if(v.parentNode)v.parentNode.removeChild(v);URL.revokeObjectURL(u);res(r);}
var t=setTimeout(function(){end({dur:v.duration||0});},15000);
function at(){var d=v.duration||0;return Math.min(1,d/3||0);}
function draw(){if(drawn)return;drawn=true;var w=v.videoWidth,h=v.videoHeight,d=v.duration||0;if(!w||!h){end({dur:d});return;}var o={src:v,w:w,h:h,close:function(){}};
scale(o,2048,0.86).then(function(view){return scale(o,640,0.8).then(function(th){end({view:view,thumb:th,w:w,h:h,dur:d});});},function(){end({dur:d});});}
function frame(){if(v.requestVideoFrameCallback){var f=false;v.requestVideoFrameCallback(function(){f=true;draw();});setTimeout(function(){if(!f)draw();},500);}else setTimeout(draw,200);}
v.onerror=function(){end({});};
v.onloadedmetadata=function(){try{v.currentTime=at();}catch(e){}
k=setTimeout(function(){var p;try{p=v.play();}catch(e){}if(p&&p.then)p.then(function(){v.pause();try{v.currentTime=at();}catch(e){frame();}},frame);else frame();},2500);};
v.onseeked=function(){clearTimeout(k);frame();};
document.body.appendChild(v);v.src=u;try{v.load();}catch(e){}});}
function post(fd,prog){return new Promise(function(res){var x=new XMLHttpRequest();x.open('POST',f.getAttribute('action'));if(prog)x.upload.onprogress=prog;
x.onload=function(){var r={};try{r=JSON.parse(x.responseText);}catch(e){r={ok:false,error:x.status===413?w('tooBig'):w('error'),retry:x.status>=500};}res(r);};x.onerror=function(){res({ok:false,error:w('offline'),retry:true});};x.send(fd);});}
function base(a){var fd=new FormData(),tok=f.querySelector('input[name=__RequestVerificationToken]');if(tok)fd.append(tok.name,tok.value);fd.append('action',a);fd.append('ajax','1');return fd;}
function sendVideo(it){if(!vmax){fail(it,w('vformat'));return;}if(it.file.size>vmax){fail(it,w('vtooBig'));return;}
poster(it.file).then(function(p){if(p.thumb){var img=new Image();img.alt='';img.src=URL.createObjectURL(p.thumb.blob);it.tile.insertBefore(img,it.tile.firstChild);}
var fd=base('vstart');fd.append('name',it.file.name||'video.mp4');fd.append('size',String(it.file.size));fd.append('modified',String(it.file.lastModified||0));
var al=f.querySelector('[data-mo-album]');if(al)fd.append('album',al.value);var tg=f.querySelector('[data-mo-tag]');if(tg)fd.append('tag',tg.value);
post(fd).then(function(r){if(!r.ok){fail(it,r.error||w('failed'));return;}var id=r.id,size=r.chunk||6291456,n=0,parts=Math.ceil(it.file.size/size),tries=0;
function piece(){if(n>=parts){finish();return;}var p2=base('vpart');p2.append('id',id);p2.append('n',String(n));p2.append('part',it.file.slice(n*size,Math.min(it.file.size,(n+1)*size)),'part');
post(p2,function(e){if(e.lengthComputable)it.bar.style.width=Math.round((n*size+e.loaded)/it.file.size*100)+'%';}).then(function(r2){if(r2.ok){n++;tries=0;piece();}
else if(r2.retry&&tries<4){tries++;setTimeout(piece,1500*tries);}else fail(it,r2.error||w('failed'));});}
function finish(){var d=base('vdone');d.append('id',id);if(p.view){d.append('view',p.view.blob,'view.jpg');d.append('thumb',p.thumb.blob,'thumb.jpg');}
if(p.w){d.append('w',String(p.w));d.append('h',String(p.h));}if(p.dur)d.append('duration',String(p.dur));
post(d).then(function(r3){if(r3.ok){ok++;it.tile.classList.add('ok');if(r3.pending)pending=true;busy=false;next();}else fail(it,r3.error||w('failed'));});}
piece();});});}
function next(){if(busy||!queue.length){say();return;}busy=true;var it=queue.shift();say();
if(isVideo(it.file)){sendVideo(it);return;}
prepare(it.file).then(function(p){send(it,p);},function(){if(plain.test(it.file.type)&&(!max||it.file.size<=max))send(it,null);else fail(it,w('format'));});}
// A photo is sent again on a lost connection — but only while its body had NOT gone out completely: once the server has it, it may have stored it
// and only the answer got lost (venue Wi-Fi, a proxy's timeout), and sending again would put it into the gallery twice; then the guest decides.
// Too big for the server or a proxy in front of it (a 413, or the connection cut twice while the original went out) → WITHOUT the original:
// the view and the tile are what the gallery shows.
function send(it,p){if(p){var img=new Image();img.alt='';img.src=URL.createObjectURL(p.thumb.blob);it.tile.insertBefore(img,it.tile.firstChild);}
var orig=plain.test(it.file.type)&&(!max||it.file.size<=max),tries=0;
function attempt(){var fd=base('upload');var al=f.querySelector('[data-mo-album]');if(al)fd.append('album',al.value);var tg=f.querySelector('[data-mo-tag]');if(tg)fd.append('tag',tg.value);fd.append('modified',String(it.file.lastModified||0));fd.append('name',it.file.name||'');
if(orig)fd.append('file',it.file,it.file.name||'foto.jpg');
if(p){fd.append('view',p.view.blob,'view.jpg');fd.append('thumb',p.thumb.blob,'thumb.jpg');fd.append('w',String(p.view.w));fd.append('h',String(p.view.h));}
it.bar.style.width='0';var x=new XMLHttpRequest(),sent=false;x.open('POST',f.getAttribute('action'));
x.upload.onprogress=function(e){if(e.lengthComputable)it.bar.style.width=Math.round(e.loaded/e.total*100)+'%';};
x.upload.onload=function(){sent=true;};
function again(){if(sent||tries>=3)return false;if(tries>=1&&orig&&p)orig=false;tries++;setTimeout(attempt,1500*tries);return true;}
x.onload=function(){var r=null;try{r=JSON.parse(x.responseText);}catch(e){}
if(r&&r.ok){ok++;it.tile.classList.add('ok');if(r.pending)pending=true;busy=false;next();return;}
if(x.status===413&&orig&&p){orig=false;attempt();return;}
if(x.status===0&&again())return;
fail(it,(r&&r.error)||(x.status===413?w('tooBig'):r?w('failed'):w('error')));};
x.onerror=function(){if(!again())fail(it,w(sent?'unsure':'offline'));};x.send(fd);}
attempt();}
inp.addEventListener('change',function(){Array.prototype.forEach.call(inp.files||[],function(file){var t=document.createElement('div');t.className='mo-up-tile';var bar=document.createElement('i');bar.className='mo-up-bar';
var b=document.createElement('b');bar.appendChild(b);t.appendChild(bar);tiles.appendChild(t);queue.push({file:file,tile:t,bar:b});});inp.value='';next();});
})();</script>";

    /// <summary>
    /// Arrow keys and plain left clicks on a.mo-nav move through location.replace. Clicks with a
    /// modifier key, and key presses in inputs, textareas or videos, are left to the browser. A
    /// swipe counts only when its horizontal distance is over 50 px and more than 1.5 times the
    /// vertical one, so dx=80 with dy=40 moves but dx=80 with dy=60 does not. Swiping right goes to
    /// prev, and touches that start on a video are ignored. The heart redraws its icon and count
    /// from the JSON reply, and any failure falls back to a normal form submit. The ok parameter
    /// picks a section to scroll to and is then removed from the address.
    /// </summary>
    public const string Stage = @"<script>(function(){var st=document.querySelector('[data-mo-stage]');if(!st||st.dataset.ready)return;st.dataset.ready='1';
// stepping from photo to photo REPLACES the history entry: thirty swipes used to be thirty presses of ""back"" before the gallery came again
function go(rel){var a=st.querySelector('a[rel='+rel+']');if(a)location.replace(a.href);}
document.addEventListener('click',function(e){var a=e.target&&e.target.closest?e.target.closest('a.mo-nav'):null;
if(!a||e.defaultPrevented||e.button!==0||e.metaKey||e.ctrlKey||e.shiftKey||e.altKey)return;e.preventDefault();location.replace(a.href);});
document.addEventListener('keydown',function(e){var t=e.target&&e.target.tagName;if(t==='INPUT'||t==='TEXTAREA'||t==='VIDEO'||e.altKey||e.ctrlKey||e.metaKey)return;if(e.key==='ArrowLeft')go('prev');else if(e.key==='ArrowRight')go('next');});
var x0=null,y0=0;st.addEventListener('touchstart',function(e){if(e.target&&e.target.tagName==='VIDEO'){x0=null;return;}if(e.touches.length===1){x0=e.touches[0].clientX;y0=e.touches[0].clientY;}},{passive:true});
st.addEventListener('touchend',function(e){if(x0===null)return;var dx=e.changedTouches[0].clientX-x0,dy=e.changedTouches[0].clientY-y0;x0=null;if(Math.abs(dx)>50&&Math.abs(dx)>Math.abs(dy)*1.5)go(dx>0?'prev':'next');},{passive:true});
var hb=document.querySelector('.mo-heart');if(hb&&window.fetch){hb.form.addEventListener('submit',function(e){e.preventDefault();var fd=new FormData(hb.form);fd.append('action','heart');fd.append('ajax','1');
fetch(location.pathname,{method:'POST',body:fd,credentials:'same-origin'}).then(function(r){return r.json();}).then(function(r){if(!r.ok)return;hb.classList.toggle('on',r.on);hb.setAttribute('aria-pressed',r.on?'true':'false');
hb.innerHTML='<i class=""ti ti-heart'+(r.on?'-filled':'')+'"" aria-hidden=""true""></i> ';hb.appendChild(document.createTextNode(r.count>0?String(r.count):(hb.getAttribute('data-mo-like')||'')));}).catch(function(){hb.form.submit();});});}
var ok=new URLSearchParams(location.search).get('ok'),target={markiert:'mo-tags',entfernt:'mo-tags',kommentar:'mo-comments','kommentar-pruefung':'mo-comments','kommentar-weg':'mo-comments',text:'mo-info'}[ok||''];
if(target){var el=document.getElementById(target);if(el)el.scrollIntoView({block:'start'});}
if(ok&&history.replaceState){var u=new URL(location.href);u.searchParams.delete('ok');history.replaceState(null,'',u.pathname+u.search);}
})();</script>";

    /// <summary>
    /// Without fetch or IntersectionObserver, the more element is hidden and the normal pager stays
    /// in place. Otherwise the pager is hidden, and the observer fires 900 px before the sentinel
    /// comes into view. busy stops two loads from overlapping. Each reply's html goes through a
    /// template into the grid, and its next URL replaces data-mo-more. The observer only reports
    /// changes, so a sentinel that is still near the viewport after a load triggers another load on
    /// the next frame. With no next, the observer disconnects and the sentinel is removed. The
    /// loading markup saved at start is put back when the retry button is clicked.
    /// </summary>
    public const string Gallery = @"<script>(function(){var more=document.querySelector('[data-mo-more]'),grid=document.querySelector('[data-mo-grid]');
if(!more||!grid||!window.fetch||!('IntersectionObserver' in window)){if(more)more.hidden=true;return;}
var pager=document.querySelector('.mo-pager');if(pager)pager.hidden=true;var busy=false,loading=more.innerHTML;
function near(){var b=more.getBoundingClientRect();return b.top<window.innerHeight+900;}
// a failed part leaves a button that asks again (the spinner and its words come back while it does)
function failed(){busy=false;more.classList.add('mo-more-error');more.textContent='';var b=document.createElement('button');b.type='button';b.className='mo-more-retry';
 b.textContent=more.getAttribute('data-mo-error')||'';b.addEventListener('click',load);more.appendChild(b);}
function load(){var url=more.getAttribute('data-mo-more');if(busy||!url)return;busy=true;if(more.classList.contains('mo-more-error')){more.classList.remove('mo-more-error');more.innerHTML=loading;}
 fetch(url,{credentials:'same-origin',headers:{'Accept':'application/json'}}).then(function(r){if(!r.ok)throw new Error(r.status);return r.json();}).then(function(j){
  var t=document.createElement('template');t.innerHTML=j.html||'';grid.appendChild(t.content);busy=false;
  if(j.next){more.setAttribute('data-mo-more',j.next);if(near())requestAnimationFrame(load);}else{io.disconnect();more.remove();}
 }).catch(failed);}
var io=new IntersectionObserver(function(es){for(var i=0;i<es.length;i++)if(es[i].isIntersecting){load();break;}},{rootMargin:'900px 0px'});io.observe(more);
})();</script>";
}
