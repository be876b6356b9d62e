/*
 * Four offscreen self-checks: avatar-text fit, in-place bubble reflow, bubble width rules, and
 * notification-sound synthesis. Each returns a single report line ending in PASS or FAIL, and
 * turns any exception into a FAIL line that names the exception type. The three layout probes set
 * _probeMode while they run and clear it in finally. The two bubble probes also push simulated
 * content widths through ForceContentWidthForTest and always reset it to null. Elements are built,
 * measured, arranged and rendered into bitmaps without joining the window's visual tree.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TelveVo.Client.Services;
using TelveVo.Shared;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Brushes = System.Windows.Media.Brushes;

namespace TelveVo.Client;

public partial class MainWindow : Window
{
    // ===== 离屏头像文字钳制断言 =====
    // 每种头像文字都离屏建 30px 头像框 → 测字号 + 渲位图扫像素，
    // 任一步抛异常、字号不合规、或文字贴边/超框即 FAIL，不会污染真实 UI。
    internal string ProbeAvatarTextLimit()
    {
        try
        {
            // Set before any helper runs; the finally block clears it even when a step throws.
            _probeMode = true;
            var units = new [] { ("宝妈",2d), ("QQbaby",3d), ("客服回访",4d), ("客服回访组",5d) };
            // Each sample's width-unit count must match its expected value within 0.001, e.g.
            // "QQbaby" must measure 3.
            bool unitOK=units.All(it=>Math.Abs(AvatarTextUnits(it.Item1)-it.Item2)<0.001);
            // Pins the 4-unit input boundary from both sides: two extra characters on "QQbaby"
            // must still fit, a third must exceed it, and a 5-character Chinese string must exceed
            // it.
            bool gateOK=AvatarTextUnits("客服回访")<=4 && AvatarTextUnits("QQbaby12")<=4
                && AvatarTextUnits("QQbaby123")>4 && AvatarTextUnits("客服回访组")>4;
            // Tags record the character count and, for multi-line entries, how the explicit
            // newline splits them. The same list drives the size row, the pixel scan and the
            // sample sheet.
            var sizes=new (string s,string tag)[]{("客","1字"),("客服","2字"),("客服回","3字"),("客服回访","4字")
                ,("客服回\n访组","5字(3+2)"),("客服回访\n组乐乐","6字(4+2)"),("客服回访\n上门搞钱","8字(4+4)")};
            // Records each font size at one decimal for the report; these are the same arguments
            // used when rendering the 30px tiles below.
            var sizeRow=new List<string>();foreach(var it in sizes){sizeRow.Add(it.tag+"="+AvatarFontSizeFor(it.s,30,14).ToString("0.0"));}
            double c1=AvatarFontSizeFor("客",46,17),c2=AvatarFontSizeFor("客服",46,17),c3=AvatarFontSizeFor("客服回",46,17),
                   c4=AvatarFontSizeFor("客服回访",46,17),c5=AvatarFontSizeFor("客服回\n访组",46,17),
                   c6=AvatarFontSizeFor("客服回访\n组乐乐",46,17),c8=AvatarFontSizeFor("客服回访\n上门搞钱",46,17);
            // The first three checks use exact equality, so the helper must return precisely 17,
            // 14 and 12 for one to three characters. Four characters must fall in (9, 12], and
            // every two-line case must land in (6, 10.1].
            bool sizePass = c1==17d && c2==14d && c3==12d && c4>9 && c4<=12 && c5<=10.1 && c6<=10.1 && c8<=10.1
                && c5>6 && c6>6 && c8>6;
            // 输出 PNG 样张 + 逐字 ✓/✗
            var shotDir=Path.Combine(Path.GetTempPath(),"TelveVo","avatarlimit-0.1.89");
            // Sample output goes under the temp folder. CreateDirectory does nothing if the folder
            // already exists.
            Directory.CreateDirectory(shotDir);
            // The 924px-wide WrapPanel collects the enlarged tiles into one sample image.
            var shot=new WrapPanel{Width=924,Background=Brushes.White};
            bool shotPass=true;var shotNote=new List<string>();
            foreach(var it in sizes)
            {
                var cb=new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64B5F6"));
                // NoWrap means only the explicit newline can break a line, so the scan sees the
                // layout exactly as specified.
                var chars=new TextBlock{Text=it.s,Foreground=Brushes.White,FontFamily=new FontFamily("Microsoft YaHei UI")
                    ,FontSize=AvatarFontSizeFor(it.s,30,14),TextAlignment=TextAlignment.Center,TextWrapping=TextWrapping.NoWrap
                    ,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};
                var maskGrid=new Grid();maskGrid.Children.Add(chars);
                var iconBox=new Border{Width=30,Height=30,CornerRadius=new CornerRadius(8),Background=cb,Child=maskGrid};
                // A dark 32,32,32 outer square sits behind the blue rounded box. Only the white
                // glyphs then pass the brightness threshold used in the scan.
                var bgGrid=new Border{Width=30,Height=30,Background=new SolidColorBrush(Color.FromRgb(32,32,32)),Child=iconBox};
                // 只渲 30px 的外框，扫像素看文字白/背景彩色
                bgGrid.Measure(new Size(30,30));bgGrid.Arrange(new Rect(0,0,30,30));bgGrid.UpdateLayout();
                // The element is not in a window, so it must be measured and arranged first or it
                // renders empty. The bitmap is 30×30 at 96 DPI, so one pixel equals one layout
                // unit.
                var rt=new RenderTargetBitmap(30,30,96,96,PixelFormats.Pbgra32);rt.Render(bgGrid);
                // Pbgra32 stores each pixel as B, G, R, A. The stride is 30*4 = 120 bytes per row.
                var px=new byte[30*30*4];rt.CopyPixels(px,30*4,0);
                // Builds the bounding box of pixels whose three colour channels all exceed 200. l
                // and t start at 99 and r and b at -1, so if nothing qualifies, r stays below
                // zero.
                int l=99,t=99,r=-1,b=-1;for(int y=0;y<30;y++)for(int x=0;x<30;x++){int i=(y*30+x)*4;byte bb=px[i],gg=px[i+1],rr=px[i+2];if(rr>200&&gg>200&&bb>200){if(x<l)l=x;if(y<t)t=y;if(x>r)r=x;if(y>b)b=y;}}
                // FAIL if no white pixel exists, or if the box touches column or row 0 or 29. For
                // example, glyphs spanning x 3..26 pass, while a stroke reaching x 29 counts as
                // clipped.
                bool bad=(r<0||l<=0||t<=0||r>=29||b>=29);// 外框无白字＝文字贴边／裁／超框
                // Accumulated with &=, so a single clipped sample fails the whole scan.
                shotPass &= !bad;shotNote.Add(it.tag+(bad?"✗裁":"✓"));
                // 放大展示 tile，便于截图过目
                var card=new StackPanel{Margin=new Thickness(0,8,0,8)};
                // Display only: a 120px box with font size ×4, four times the avatar scale, for
                // visual review. It is not pixel-checked.
                card.Children.Add(new Border{Width=120,Height=120,CornerRadius=new CornerRadius(32),Background=cb,Margin=new Thickness(6)
                    ,Child=new TextBlock{Text=it.s,Foreground=Brushes.White,FontFamily=new FontFamily("Microsoft YaHei UI"),FontSize=AvatarFontSizeFor(it.s,30,14)*4
                        ,TextAlignment=TextAlignment.Center,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center}});
                card.Children.Add(new TextBlock{Text=it.tag,FontSize=12,HorizontalAlignment=HorizontalAlignment.Center,Foreground=new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5A6675"))});
                shot.Children.Add(card);
            }
            // Measured with unbounded height so the panel can wrap all tiles, then arranged at its
            // desired height.
            shot.Measure(new Size(924,double.PositiveInfinity));shot.Arrange(new Rect(0,0,924,shot.DesiredSize.Height));shot.UpdateLayout();
            // Math.Max(1, …) keeps the bitmap height positive if the panel measures to zero.
            var rb=new RenderTargetBitmap(924,(int)Math.Max(1,shot.DesiredSize.Height),96,96,PixelFormats.Pbgra32);rb.Render(shot);
            // The saved path is echoed in the report so the sample can be opened afterwards.
            string ap=Path.Combine(shotDir,"avatar-limit-0.1.89.png");SavePng(rb,ap);
            bool ok = unitOK && gateOK && sizePass && shotPass;
            return "AVATAR-LIMIT-TEST  字宽[宝妈=2 QQbaby=3 客服回访=4 客服回访组=5]="+unitOK+" 输入上限(4字宽内放行/超了拦下)="+gateOK
                +" 字号["+string.Join(" ",sizeRow)+"]=="+sizePass
                +" 30px渲七种="+string.Join(" ",shotNote)+" 没裁字="+shotPass+" 样张="+ap+(ok?" => PASS":" => FAIL");
        }catch(Exception ex){return "AVATAR-LIMIT-TEST => FAIL ("+ex.GetType().Name+": "+ex.Message+")";}
        finally{_probeMode=false;}
    }

    // ---- 气泡就地重排：窗口变宽后同一批气泡对象跟着铺开，短文本宽度不变 ----
    internal string ProbeBubbleReflow()
    {
        try
        {
            _probeMode=true;
            var now=DateTime.Now;
            // A three-line numbered block, used as the long text that should stretch across the
            // column.
            string structured="1、拍摄日期：10月19日\n2、客户姓名：张小禾\n3、电话：15100000000";
            var host=new StackPanel();
            // Message ids 9701 and 9702 keep the two test messages distinct from each other.
            var shortBubble=(FrameworkElement)Bubble(ReflowProbeMessage(9701,"收到，好的",now));
            var longBubble=(FrameworkElement)Bubble(ReflowProbeMessage(9702,structured,now));
            host.Children.Add(shortBubble);
            host.Children.Add(longBubble);
            var outer=new Border{Child=host,Background=Brushes.White};
            // The bubbles are laid out at four container widths in turn.
            var widths=new[]{900d,1200d,1500d,1920d};
            var lines=new List<string>();
            bool edgesOK=true;
            var shortWidths=new List<double>();
            foreach(var w in widths)
            {
                // From how the results are used, Item1 is the left edge, Item2 the right edge and
                // Item3 the width, each measured against the outer border.
                LayoutReflowProbe(outer,w);
                var longEdges=MeasureReflowEdges(longBubble,outer);
                var shortEdges=MeasureReflowEdges(shortBubble,outer);
                shortWidths.Add(shortEdges.Item3);
                // The long bubble must start within 3px of MsgAvatarCol and end within 4px of the
                // container width. At 1200, the right edge must fall in [1196, 1204].
                bool fit=Math.Abs(longEdges.Item1-MsgAvatarCol)<=3 && Math.Abs(longEdges.Item2-w)<=4;
                edgesOK &= fit;
                lines.Add(w.ToString("0")+":[左"+longEdges.Item1.ToString("0")+" 右"+longEdges.Item2.ToString("0")+"]"+(fit?"✓":"✗"));
            }
            // Exact equality across all four widths: a short message must not widen as the window
            // grows. The >40 check rules out a collapsed bubble.
            bool shortSame=shortWidths.Distinct().Count()==1 && shortWidths[0]>40;
            // Reference equality shows reflow kept the original element instances instead of
            // rebuilding them.
            bool sameObjects=host.Children[0]==shortBubble && host.Children[1]==longBubble;
            // Lays out a 900px baseline first, so the timed section measures a real 900→1600
            // change.
            ForceContentWidthForTest=900;
            LayoutReflowProbe(outer,900);
            var sw=Stopwatch.StartNew();
            ForceContentWidthForTest=1600;
            // The timed part covers the in-place reflow plus a full measure, arrange and layout
            // pass, and must finish within 50ms.
            ReflowBubblesInPlace(host);
            outer.Measure(new Size(1600,double.PositiveInfinity));
            outer.Arrange(new Rect(0,0,1600,Math.Max(1,outer.DesiredSize.Height)));
            outer.UpdateLayout();
            sw.Stop();
            double reflowMs=sw.Elapsed.TotalMilliseconds;
            // -1 is printed as "n/a" when the scheduled measurement fails.
            double scheduledMs=-1;
            try
            {
                ForceContentWidthForTest=1700;
                var sw2=Stopwatch.StartNew();
                ScheduleMsgRelayout();
                // An empty Invoke at ContextIdle blocks until higher-priority queued work has run.
                // That lets the relayout queued just before finish inside the timed window.
                Dispatcher.Invoke(()=>{},DispatcherPriority.ContextIdle);
                sw2.Stop();
                scheduledMs=sw2.Elapsed.TotalMilliseconds;
            }
            catch{}
            ForceContentWidthForTest=null;
            bool fast=reflowMs<=50;
            bool ok=edgesOK && shortSame && sameObjects && fast;
            return "BUBBLE-REFLOW-TEST  中间宽度["+string.Join(" ",lines)+"]="+edgesOK+" 短文本不变宽="+shortSame+"("+shortWidths[0].ToString("0")+"px 全程一样) 同一批对象(没重建)="+sameObjects
                +" 重排+布局耗时="+reflowMs.ToString("0.0")+"ms(≤50)="+fast+" 调度实测="+(scheduledMs<0?"n/a":scheduledMs.ToString("0.0")+"ms")+(ok?" => PASS":" => FAIL");
        }
        catch(Exception ex){return "BUBBLE-REFLOW-TEST => FAIL ("+ex.GetType().Name+": "+ex.Message+")";}
        finally
        {
            ForceContentWidthForTest=null;
            _probeMode=false;
        }
    }

    // ---- 气泡宽度：短文本按 72% 规则收窄，结构化大段铺满中栏，卡片左右对齐 ----
    internal string ProbeBubbleWidth()
    {
        try
        {
            _probeMode=true;
            var now=DateTime.Now;
            // Builds a text message attributed to the current user's id, or 48 when no user is
            // signed in.
            MessageDto Msg(long id,string text)=>new MessageDto
            {
                Id=id,ConversationId=1,SenderName="测试",SenderUserId=App.Api.Me?.Id ?? 48,Kind=MessageKind.Text,Content=text,CreatedAt=now
            };
            string shortText="收到，好的";
            string structured="1、拍摄日期：10月19日\n2、客户姓名：张小禾\n3、电话：15100000000";
            double narrow=900, wide=1500;
            // rowW is reused and never read.
            double shortNarrow=MeasureBubbleAt(Msg(9601,shortText),narrow,out double rowW);
            double structNarrow=MeasureBubbleAt(Msg(9602,structured),narrow,out rowW);
            double shortWide=MeasureBubbleAt(Msg(9603,shortText),wide,out rowW);
            double structWide=MeasureBubbleAt(Msg(9604,structured),wide,out rowW);
            // ShortBubbleMax and WideBubbleMax are read under forced widths, then the override is
            // cleared.
            ForceContentWidthForTest=narrow;
            double shortMaxNarrow=ShortBubbleMax;
            double wideMaxNarrow=WideBubbleMax;
            ForceContentWidthForTest=wide;
            double shortMaxWide=ShortBubbleMax;
            double wideMaxWide=WideBubbleMax;
            ForceContentWidthForTest=null;
            // At 900px the 72% cap is 648, so the short bubble must be wider than 40px and below
            // 654px. It must also stay more than 20px under the wide maximum.
            bool shortOK=shortNarrow>40 && shortNarrow<=shortMaxNarrow+6 && shortNarrow<narrow*0.72+6 && shortNarrow<wideMaxNarrow-20;
            // The structured bubble must match the wide maximum within 8px, and together with the
            // avatar column span the full 900px within 6px.
            bool structOK=structNarrow>=wideMaxNarrow-8 && structNarrow<=wideMaxNarrow+8 && Math.Abs(structNarrow+MsgAvatarCol-narrow)<=6;
            bool shortStable=Math.Abs(shortWide-shortNarrow)<6;
            bool growOK=structWide>structNarrow+40 && shortStable;
            // ShortBubbleMax must equal min(width−44, width×0.72) within 1px. That gives 648 at
            // 900 and 1080 at 1500; width−44 only wins below about 157px.
            bool ruleOK=Math.Abs(shortMaxNarrow-Math.Min(narrow-44,narrow*0.72))<1 && Math.Abs(shortMaxWide-Math.Min(wide-44,wide*0.72))<1;
            // The card payload mixes field, table and text elements, so its layout exercises all
            // three element kinds.
            string cardJson=JsonSerializer.Serialize(new CardPayload
            {
                Title="张小禾（超期客户）· 客户分析卡片",Subtitle="给小雨明天打电话用",Color="#4FC08D",
                Elements=new List<CardElement>
                {
                    new CardElement{Type="fields",Fields=new List<CardField>
                    {
                        new CardField{Label="姓名",Value="张小禾（男宝，11个月，一胎）"},
                        new CardField{Label="拍摄",Value="10月19日"},
                        new CardField{Label="来源",Value="上门客户，老客（2025年12月上门拍过月子照）"}
                    }},
                    new CardElement{Type="table",Columns=new List<string>{"项目","内容","负责人","状态"},Rows=new List<List<string>>
                    {
                        new List<string>{"引导师","乐乐","小雨","已确认"},
                        new List<string>{"化妆师","待确认","乐乐","待办"},
                        new List<string>{"性格","问卷未填","朵朵","待补"}
                    }},
                    new CardElement{Type="text",Text="① 破冰：您上次月子照也是咱家拍的；明天按定好的内容拍，我不临时加任何东西。"}
                }
            });
            // Sender id 999 differs from the text messages' sender. Kind Card routes the JSON
            // through card rendering.
            var card=new MessageDto{Id=9605,ConversationId=1,SenderName="阿秋",SenderUserId=999,Kind=MessageKind.Card,Content=cardJson,CreatedAt=now};
            var atNarrow=MeasureCardUnderWidth(card,narrow);
            var atWide=MeasureCardUnderWidth(card,wide);
            // From the report labels, the tuple holds width, left, right, avatar right and parent
            // width. The card's left edge must meet the avatar's right edge within 2px, and its
            // right edge must reach the container within 4px.
            bool cardNarrowOK=Math.Abs(atNarrow.Item2-atNarrow.Item4)<=2 && Math.Abs(atNarrow.Item3-narrow)<=4;
            bool cardWideOK=Math.Abs(atWide.Item2-atWide.Item4)<=2 && Math.Abs(atWide.Item3-wide)<=4;
            // The container widens by 600px, and the card must widen by more than 300px of that.
            bool cardGrows=atWide.Item1>atNarrow.Item1+300;
            bool ok=shortOK && structOK && growOK && ruleOK && cardNarrowOK && cardWideOK && cardGrows;
            return "BUBBLE-WIDTH-TEST  短文本[900宽="+shortNarrow.ToString("0")+"≤"+shortMaxNarrow.ToString("0")+" 1500宽="+shortWide.ToString("0")+"≤"+shortMaxWide.ToString("0")+"]="+shortOK
                +" 结构化[900宽="+structNarrow.ToString("0")+" 1500宽="+structWide.ToString("0")+" 铺满="+wideMaxNarrow.ToString("0")+"/"+wideMaxWide.ToString("0")+"]="+structOK
                +" 窗口变宽就变宽="+growOK+" 72%规则="+ruleOK
                +" 卡片[900:左="+atNarrow.Item2.ToString("0")+"(头像右="+atNarrow.Item4.ToString("0")+" 父宽="+atNarrow.Item5.ToString("0")+") 右="+atNarrow.Item3.ToString("0")+" 宽="+atNarrow.Item1.ToString("0")
                +" / 1500:左="+atWide.Item2.ToString("0")+" 右="+atWide.Item3.ToString("0")+" 宽="+atWide.Item1.ToString("0")+"]="+(cardNarrowOK && cardWideOK && cardGrows)
                +(ok?" => PASS":" => FAIL");
        }
        catch(Exception ex){return "BUBBLE-WIDTH-TEST => FAIL ("+ex.GetType().Name+": "+ex.Message+")";}
        finally
        {
            ForceContentWidthForTest=null;
            _probeMode=false;
        }
    }

    // ---- 声音嗓门（离屏合成 WAV，不真放声）----
    internal string ProbeNotifySound()
    {
        try
        {
            // No _probeMode here: sounds are only synthesized into byte arrays, never played.
            var tones=NotifySound.Tones;
            var lines=new List<string>();
            bool wavPass=true, safePass=true, voicePass=true;
            var hashes=new List<string>();
            foreach(var x in tones)
            {
                byte[] wav=NotifySound.WavBytes(x.Key);
                // Checks for a buffer longer than the 44-byte header, with "RIFF" at offset 0 and
                // "WAVE" at offset 8.
                bool hdr = wav.Length>44 && Encoding.ASCII.GetString(wav,0,4)=="RIFF" && Encoding.ASCII.GetString(wav,8,4)=="WAVE";
                // Sample rate is read from offset 24, bits per sample from 34, and data byte count
                // from 40, as in the canonical 44-byte header.
                short bits=BitConverter.ToInt16(wav,34);short fmt=BitConverter.ToInt16(wav,22);int rate=BitConverter.ToInt32(wav,24);
                // Data bytes ÷ 2 bytes per 16-bit sample ÷ rate gives seconds. For example, 17,640
                // bytes at 44,100 Hz is 0.2s.
                double seconds=BitConverter.ToInt32(wav,40)/2.0/rate;
                // Scans 16-bit samples after the header. i+1 keeps an odd trailing byte from being
                // read, and the int cast keeps Math.Abs from throwing on −32768.
                int peak=0;for(int i=44;i+1<wav.Length;i+=2){peak=Math.Max(peak,Math.Abs((int)BitConverter.ToInt16(wav,i)));}
                // MD5 here only fingerprints each buffer so the tones can be checked for being
                // different.
                string sha=Convert.ToHexString(System.Security.Cryptography.MD5.HashData(wav));
                hashes.Add(sha);
                // Requires 16-bit, 44.1 kHz audio longer than 0.1s. The fmt value read above must
                // equal 1.
                wavPass &= hdr && bits==16 && fmt==1 && rate==44100 && seconds>0.1;
                safePass &= seconds<=0.5;
                voicePass &= peak>3000;// 静音 WAV＝一条什么也不响的音频流，绝不可能是期望的那「一声咚」
                lines.Add(x.Key+"="+seconds.ToString("0.00")+"s/峰值"+peak+"/"+wav.Length+"B");
            }
            // Every tone must produce distinct bytes, so the distinct-hash count must equal the
            // tone count.
            bool hashesDiff=hashes.Distinct().Count()==tones.Length;
            // 行为语义
            bool beh=!NotifySound.ShouldPlay(true,true,2,1,true) && !NotifySound.ShouldPlay(false,false,2,1,true)
                && !NotifySound.ShouldPlay(false,true,1,1,true) && NotifySound.ShouldPlay(false,true,1,1,false)
                && NotifySound.ShouldPlay(false,true,2,1,true) && NotifySound.ShouldPlay(false,true,2,1,false)
                && NotifySound.NormalizeKey("不认识的")=="ding" && NotifySound.NormalizeKey(null)=="ding"
                && NotifySound.IsKnownKey("dong") && !NotifySound.IsKnownKey("xxx");
            // The beh check above fixes ShouldPlay's result for six argument combinations and
            // requires unknown or null keys to normalize to "ding". defaults requires sound to be
            // on in settings with a known key selected.
            bool defaults = App.Ui.NotifySoundEnabled && NotifySound.IsKnownKey(App.Ui.NotifySoundKey);
            bool ok = wavPass && safePass && voicePass && hashesDiff && beh && defaults;
            return "NOTIFY-SOUND-TEST  候选音="+tones.Length+" 合法WAV="+wavPass+" 半秒内="+safePass+" 不是静音="+voicePass+" 三个互不相同="+hashesDiff
                +" 明细["+string.Join(" ",lines)+"] 响铃规则="+beh+" 默认开着="+defaults+"（自测不真放声，要听请点设置里的「试听这个」）"+(ok?" => PASS":" => FAIL");
        }
        catch(Exception ex){return "NOTIFY-SOUND-TEST => FAIL ("+ex.GetType().Name+": "+ex.Message+")";}
    }
}
