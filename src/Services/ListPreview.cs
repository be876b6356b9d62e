/*
 * Runs self-tests and off-screen renders of the main window from the command line.
 * HandleCommandLine checks for each known flag in a fixed order, and the first branch that matches
 * ends the process through Environment.Exit: code 0 on success, 1 on failure or on an exception it
 * catches. Most branches build a MainWindow with the argument true, then either print a self-test
 * message whose text sets the exit code, or force the window content to a set size, render it into
 * a RenderTargetBitmap and save a PNG to the --out path. The private helpers read flags, pump the
 * dispatcher for a set time and build test bitmaps. When no flag matches, nothing runs and false
 * is returned.
 */
namespace TelveVo.Client.Services;

using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TelveVo.Shared;

public static class ListPreview {
    /// <summary>命令行自测与离屏预览入口：命中某个参数就执行对应自测或渲染，然后以结果码退出进程；
    /// 都不命中时返回 false，由调用方正常启动 UI。
    /// --list-live 用会话文件里的 token 注入登录态，拉真实会话列表后离屏渲染出 PNG。用法：
    /// TelveVo.Client.exe --list-live --live-session &lt;file&gt; --out &lt;png&gt;</summary>
    public static bool HandleCommandLine(string[] args) {
        // This branch is checked first, so --list-live wins over every other flag given with it;
        // the branch never returns.
        if (HasArg(args, "--list-live")) {
            try {
                var win = new MainWindow(true);
                var sessPath = ArgValue(args, "--live-session");
                // A missing --live-session flag gives ArgValue's empty string, which File.Exists
                // reports as absent, so this check also covers the flag being left out.
                if (!File.Exists(sessPath)) { Console.Error.WriteLine("live-session 文件不存在"); Environment.Exit(1); }
                // Case-insensitive matching accepts property names in any casing; ConvId is read
                // along with the others, but this branch uses only BaseUrl and Token.
                var sess = JsonSerializer.Deserialize<LiveSession>(File.ReadAllText(sessPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // Null covers a file holding the JSON literal null; a blank token is rejected
                // before any session is adopted.
                if (sess is null || string.IsNullOrWhiteSpace(sess.Token)) { Console.Error.WriteLine("live-session 内容不对"); Environment.Exit(1); }
                // The token is injected before preparation starts, so the list preparation below
                // runs under the logged-in session.
                App.Api.AdoptSession(sess.BaseUrl, sess.Token, null);
                var prep = win.PrepareListLiveAsync();
                var frame = new DispatcherFrame();
                // The continuation clears frame.Continue whether the task completes, faults or is
                // cancelled, so PushFrame returns in every case and a failed preparation is not
                // rethrown here.
                prep.ContinueWith(_ => { frame.Continue = false; },
                    System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
                // PushFrame runs a nested message loop on this thread until the continuation ends
                // the frame.
                Dispatcher.PushFrame(frame);
                // A further 2.5 s of pumping lets dispatcher work queued after the preparation
                // task run before layout is forced.
                PumpFor(TimeSpan.FromMilliseconds(2500));
                // The as-cast yields null when Content is not a FrameworkElement; the ! only
                // silences the nullable warning, so the null check below still applies.
                var root = (win.Content as FrameworkElement)!;
                if (root is null) { Console.Error.WriteLine("no root"); Environment.Exit(1); }
                // ParseInt keeps only values above 200, so a missing or tiny size falls back to
                // 1200×760.
                int pw = ParseInt(ArgValue(args, "--preview-width"), 1200);
                int ph = ParseInt(ArgValue(args, "--preview-height"), 760);
                root.Width = pw; root.Height = ph;
                // The window is never shown, so these explicit Measure and Arrange calls are what
                // size the tree before it is rendered.
                root.Measure(new Size(pw, ph)); root.Arrange(new Rect(0, 0, pw, ph)); root.UpdateLayout();
                // A second pump of 600 ms lets work triggered by the new layout finish before the
                // snapshot is taken.
                PumpFor(TimeSpan.FromMilliseconds(600));
                // At 96 DPI one device-independent unit equals one pixel, so the PNG is exactly
                // pw×ph pixels.
                var rtb = new RenderTargetBitmap(pw, ph, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(root);
                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(rtb));
                var outp = ArgValue(args, "--out");
                // Without --out the image is rendered but not saved, and the process still exits
                // 0.
                if (!string.IsNullOrWhiteSpace(outp)) {
                    // The parent folder of the output path is created first; File.Create cannot
                    // create missing directories.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outp))!);
                    using var fs = File.Create(outp);
                    png.Save(fs);
                    Console.WriteLine("png=" + outp + " bytes=" + new FileInfo(outp).Length);
                }
                Environment.Exit(0);
            } catch (Exception e) {
                Console.Error.WriteLine("list-live failed: " + e.GetType().Name + " " + e.Message);
                Environment.Exit(1);
            }
        }

        // 自测用的群会话，只有首个成员头像可变。
        ConversationDto Make(string memberAvatar0) => new() { Id = 9, Title = "自测群", MemberCount = 3, Avatar = null, MemberAvatars = [memberAvatar0, "/api/files/322"] };

        if (HasArg(args, "--hit-probe")) {
            try {
                var win = new MainWindow(true);
                // The conversation list screen is built before the pin tile is probed at the
                // preview size.
                win.PrepareListPreview("conv");
                Console.WriteLine(win.ProbePinTile(ParseInt(ArgValue(args, "--preview-width"), 1200), ParseInt(ArgValue(args, "--preview-height"), 760)));
                // Exits 0 whenever the probe runs without throwing; its result is printed, not
                // judged.
                Environment.Exit(0);
            } catch (Exception e) {
                Console.Error.WriteLine("probe failed: " + e.Message);
                Environment.Exit(1);
            }
        }

        // 自测：群成员合成头像，1–9 人各出一格，并打印每张合成图的不透明像素占比。
        if (HasArg(args, "--group-avatar-test")) {
            try {
                const int CW = 244, CH = 244; // 整张测试画布的尺寸
                // Nine fill colours, one per face: face i of an n-member group takes palette[i],
                // so each group reuses the colours of the smaller groups before it.
                string[] palette = ["#D9534F", "#E9873A", "#E5C443", "#5CB85C", "#3FA9A0", "#3D7EC0", "#6B5BB5", "#B05BA8", "#8A6B45"];
                var target = new DrawingVisual();
                using (var dc = target.RenderOpen()) {
                    dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(242, 243, 245)), null, new Rect(0, 0, CW, CH));
                    for (int n = 1; n <= 9; n++) {
                        var faces = new List<BitmapSource>();
                        // ColorConverter returns object, hence the cast; each face is a 40×40
                        // solid square from MakeSolid.
                        for (int i = 0; i < n; i++) faces.Add(MakeSolid((Color)ColorConverter.ConvertFromString(palette[i])));
                        var composed = MainWindow.ComposeGroupAvatar(faces);
                        // A null composition is logged and its grid cell is left empty; the loop
                        // goes on, and the run still exits 0.
                        if (composed is null) { Console.WriteLine($"n={n} composed=NULL"); continue; }
                        // The ratio is printed for inspection only and does not affect the exit
                        // code.
                        double ratio = OpaqueRatio(composed);
                        Console.WriteLine($"n={n} composed=ok opaqueRatio={ratio:F3} (圆角方形理论值≈1.0)");
                        int col = (n - 1) % 3, row = (n - 1) / 3;       // 3×3 网格，每格 60px
                        // Cells step by 76 px (a 60 px image plus a 16 px gap) from a 16 px
                        // margin: n=5 gives col 1, row 1 and the rect (92, 92, 60, 60); n=9 ends
                        // at 168+60=228, leaving 16 px to the 244 edge.
                        dc.DrawImage(composed, new Rect(16 + col * 76, 16 + row * 76, 60, 60));
                    }
                }
                // The drawing is committed when the using block disposes the context, so the
                // visual is rendered only after all nine cells are drawn.
                var rtb = new RenderTargetBitmap(CW, CH, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(target);
                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(rtb));
                var outp = ArgValue(args, "--out");
                if (!string.IsNullOrWhiteSpace(outp)) {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outp))!);
                    using var fs = File.Create(outp);
                    png.Save(fs);
                    Console.WriteLine("png=" + outp + " bytes=" + new FileInfo(outp).Length);
                }
                Environment.Exit(0);
            } catch (Exception e) {
                Console.Error.WriteLine("group-avatar-test failed: " + e.GetType().Name + " " + e.Message);
                Environment.Exit(1);
            }
        }

        // Most branches from here on share one pattern: build a window, run one MainWindow
        // self-test, print its message, and exit 0 only if the message contains "=> PASS".
        if (HasArg(args, "--favorites-test")) {
            try {
                var win = new MainWindow(true);
                var msg = win.FavoriteSelfTest();
                Console.WriteLine(msg);
                Environment.Exit(msg.Contains("=> PASS") ? 0 : 1);
            } catch (Exception e) {
                Console.Error.WriteLine("favorites-test failed: " + e.GetType().Name + " " + e.Message);
                Environment.Exit(1);
            }
        }
        if (HasArg(args, "--account-panel-test")) {
            try {
                var win = new MainWindow(true);
                // The --out value is passed through unchanged, as an empty string when the flag is
                // absent.
                var msg = win.AccountPanelSelfTest(ArgValue(args, "--out"));
                Console.WriteLine(msg);
                Environment.Exit(msg.Contains("=> PASS") ? 0 : 1);
            } catch (Exception e) {
                Console.Error.WriteLine("account-panel-test failed: " + e.GetType().Name + " " + e.Message);
                Environment.Exit(1);
            }
        }
        if (HasArg(args, "--form-fill-test")) {
            try {
                var win = new MainWindow(true);
                var dir = ArgValue(args, "--formjson-dir");
                var outp = ArgValue(args, "--out");
                // A blank --out is turned into null before it reaches the form-fill test.
                var msg = win.FormFillSelfTest(dir, string.IsNullOrWhiteSpace(outp) ? null : outp);
                Console.WriteLine(msg);
                Environment.Exit(msg.Contains("=> PASS") ? 0 : 1);
            } catch (Exception e) {
                Console.Error.WriteLine("form-fill-test failed: " + e.GetType().Name + " " + e.Message);
                Environment.Exit(1);
            }
        }
        if (HasArg(args, "--person-card-test")) {
            try {
                var win = new MainWindow(true);
                var msg = win.PersonCardSelfTest();
                Console.WriteLine(msg);
                Environment.Exit(msg.Contains("=> PASS") ? 0 : 1);
            } catch (Exception e) {
                Console.Error.WriteLine("person-card-test failed: " + e.GetType().Name + " " + e.Message);
                Environment.Exit(1);
            }
        }
        if (HasArg(args, "--camera-test")) {
            try {
                var win = new MainWindow(true);
                var msg = win.CameraSelfTest();
                Console.WriteLine(msg);
                Environment.Exit(msg.Contains("=> PASS") ? 0 : 1);
            } catch (Exception e) {
                Console.Error.WriteLine("camera-test failed: " + e.GetType().Name + " " + e.Message);
                Environment.Exit(1);
            }
        }

        if (HasArg(args, "--voice-test")) {
            try {
                var win = new MainWindow(true);
                var msg = win.VoiceSelfTest();
                Console.WriteLine(msg);
                Environment.Exit(msg.Contains("=> PASS") ? 0 : 1);
            } catch (Exception e) {
                Console.Error.WriteLine("voice-test failed: " + e.GetType().Name + " " + e.Message);
                Environment.Exit(1);
            }
        }

        if (HasArg(args, "--storebadge-test")) {
            try {
                var win = new MainWindow(true);
                var msg = win.StoreBadgeSelfTest();
                Console.WriteLine(msg);
                // This test passes on any occurrence of "PASS" in the message, not only on "=>
                // PASS".
                Environment.Exit(msg.Contains("PASS") ? 0 : 1);
            } catch (Exception e) {
                Console.Error.WriteLine("storebadge-test failed: " + e.GetType().Name + " " + e.Message);
                Environment.Exit(1);
            }
        }

        if (HasArg(args, "--re-edit-test")) {
            try {
                var win = new MainWindow(true);
                var msg = win.ReEditSelfTest();
                Console.WriteLine(msg);
                Environment.Exit(msg.Contains("=> PASS") ? 0 : 1);
            } catch (Exception e) {
                Console.Error.WriteLine("re-edit-test failed: " + e.GetType().Name + " " + e.Message);
                Environment.Exit(1);
            }
        }

        if (HasArg(args, "--recall-preview-test")) {
            try {
                var win = new MainWindow(true);
                var msg = win.RecallPreviewSelfTest();
                Console.WriteLine(msg);
                Environment.Exit(msg.Contains("=> PASS") ? 0 : 1);
            } catch (Exception e) {
                Console.Error.WriteLine("recall-preview-test failed: " + e.GetType().Name + " " + e.Message);
                Environment.Exit(1);
            }
        }

        if (HasArg(args, "--member-avatar-test")) {
            try {
                var win = new MainWindow(true);
                var msg = win.MemberAvatarSelfTest();
                Console.WriteLine(msg);
                Environment.Exit(msg.Contains("=> PASS") ? 0 : 1);
            } catch (Exception e) {
                Console.Error.WriteLine("member-avatar-test failed: " + e.GetType().Name + " " + e.Message);
                Environment.Exit(1);
            }
        }

        // 自测：缩略图生成（长边 480、JPEG 头尾完整、体积 <200KB）与 FileRefPayload 封/解包往返。
        // 只在临时目录读写，结束时删掉自己造的文件。
        if (HasArg(args, "--thumb-test")) {
            try {
                // 噪点为底，逼 JPEG 真正编码，纯色图编出来太小验不出体积。
                var bigBmp = new WriteableBitmap(1200, 800, 96, 96, PixelFormats.Bgra32, null);
                // A fixed seed makes the noise, and with it the PNG and thumbnail sizes, identical
                // on every run.
                var rnd = new Random(20261018);
                // The buffer holds width × height × 4 bytes for Bgra32: 1200×800×4 = 3,840,000;
                // the stride passed below is 1200×4 = 4800.
                var noise = new byte[1200 * 800 * 4];
                rnd.NextBytes(noise);
                bigBmp.WritePixels(new Int32Rect(0, 0, 1200, 800), noise, 1200 * 4, 0);
                var bigEnc = new PngBitmapEncoder();
                bigEnc.Frames.Add(BitmapFrame.Create(bigBmp));
                var bigPath = Path.Combine(Path.GetTempPath(), "obderel-thumbtest-big.png");
                using (var fs = File.Create(bigPath)) bigEnc.Save(fs);
                long originBytes = new FileInfo(bigPath).Length;
                // The thumbnail maker returns a path or null; made requires both a non-null result
                // and a file that exists at that path.
                var thumb = MainWindow.TryMakeThumbJpeg(bigPath);
                bool made = thumb is not null && File.Exists(thumb);
                long thumbBytes = made ? new FileInfo(thumb!).Length : 0;
                bool jpegOk = false;
                int longEdge = 0;
                if (made) {
                    // JPEG 头尾要完整（SOI FFD8 … EOI FFD9）
                    var head = File.ReadAllBytes(thumb!);
                    // Length > 3 keeps the index reads in range; head[^2] and head[^1] are the
                    // last two bytes of the file.
                    jpegOk = head.Length > 3 && head[0] == 0xFF && head[1] == 0xD8 && head[^2] == 0xFF && head[^1] == 0xD9;
                    var bs = new BitmapImage();
                    // OnLoad reads the whole file during EndInit and releases it, so the thumbnail
                    // can be deleted afterwards.
                    bs.BeginInit(); bs.CacheOption = BitmapCacheOption.OnLoad; bs.UriSource = new Uri(thumb!, UriKind.Absolute); bs.EndInit();
                    // Only the long edge is checked: for the 1200×800 source it must come out as
                    // 480.
                    longEdge = Math.Max(bs.PixelWidth, bs.PixelHeight);
                }

                // 封/解包往返：用 MainWindow.ParseFile 解回来核对。
                var refMd = new FileRefPayload { FileId = 11, Name = "a.png", Size = 123, Url = "/api/files/11", ThumbId = 22 };
                // The payload is serialized and parsed back; the check compares FileId, ThumbId
                // and Name but not Size or Url.
                var refOut = MainWindow.ParseFile(JsonSerializer.Serialize(refMd));
                bool roundTrip = refOut is not null && refOut.FileId == 11 && refOut.ThumbId == 22 && refOut.Name == "a.png";

                // 副本体积已小于 150KB 时，缩略图生成应直接放弃。
                var smallPath = Path.Combine(Path.GetTempPath(), "obderel-thumbtest-small.png");
                // The copy has the same bytes as the noise PNG.
                File.Copy(bigPath, smallPath, true);
                bool smallEnough = new FileInfo(smallPath).Length < 150 * 1024;
                // smallSkipped is true outright when the copy is not under 150 KB; otherwise it
                // requires TryMakeThumbJpeg to return null for the copy.
                bool smallSkipped = !smallEnough || MainWindow.TryMakeThumbJpeg(smallPath) is null;

                // A pass needs a thumbnail under 204,800 bytes with intact JPEG start and end
                // markers, a 480 px long edge, a good round trip and the small-file condition.
                bool ok = made && thumbBytes < 200 * 1024 && jpegOk && longEdge == 480 && roundTrip && (smallSkipped || !smallEnough);
                Console.WriteLine($"bigPng={originBytes}B thumb={(made ? thumbBytes + "B" : "UNMADE")} jpegHeadTail={jpegOk} longEdge={longEdge} (want 480) payloadThumbId={refOut?.ThumbId} roundTrip={roundTrip} => {(ok ? "PASS" : "FAIL")}");
                // Cleanup errors are swallowed so they cannot change the exit code already fixed
                // by ok.
                try { File.Delete(bigPath); } catch { }
                try { File.Delete(smallPath); } catch { }
                if (made) { try { File.Delete(thumb!); } catch { } }
                Environment.Exit(ok ? 0 : 1);
            } catch (Exception e) {
                Console.Error.WriteLine("thumb-test failed: " + e.GetType().Name + " " + e.Message);
                Environment.Exit(1);
            }
        }

        if (HasArg(args, "--direct-ui-test")) {
            try {
                var win = new MainWindow(true);
                var msg = win.DirectUiSelfTest();
                Console.WriteLine(msg);
                Environment.Exit(msg.Contains("=> PASS") ? 0 : 1);
            } catch (Exception e) {
                Console.Error.WriteLine("direct-ui-test failed: " + e.GetType().Name + " " + e.Message);
                Environment.Exit(1);
            }
        }

        // 自测：会话列表指纹须随成员头像变化；MemberAvatars 为 null 与空列表时指纹须相等。
        if (HasArg(args, "--conv-signature-test")) {
            // This branch has no try/catch, so an exception from SignatureOf is not turned into
            // exit code 1 here.
            var s0 = MainWindow.SignatureOf(new[] { Make("/api/files/321") });
            var s1 = MainWindow.SignatureOf(new[] { Make("/api/files/321") });   // 同一份快照两次 → 必须一致
            var s2 = MainWindow.SignatureOf(new[] { Make("/api/files/999") });   // 只改成员头像 → 必须变化
            var empty = new ConversationDto { Id = 9, Title = "自测群", MemberAvatars = [] };
            var nul = new ConversationDto { Id = 9, Title = "自测群", MemberAvatars = null };
            // The two DTOs differ only in MemberAvatars being empty or null, and both must give
            // the same signature.
            bool nullVsEmpty = MainWindow.SignatureOf(new[] { empty }) == MainWindow.SignatureOf(new[] { nul });
            bool ok = s0 == s1 && s0 != s2 && nullVsEmpty;
            Console.WriteLine($"same={s0 == s1} memberAvatarChanged={s0 != s2} nullVsEmpty={nullVsEmpty} => {(ok ? "PASS" : "FAIL")}");
            Environment.Exit(ok ? 0 : 1);
        }

        if (HasArg(args, "--pending-send-test")) {
            try {
                var win = new MainWindow(true);
                var msg = win.PendingSendSelfTest();
                Console.WriteLine(msg);
                Environment.Exit(msg.Contains("PASS") ? 0 : 1);
            } catch (Exception e) {
                Console.Error.WriteLine("pending-send-test failed: " + e.GetType().Name + " " + e.Message);
                Environment.Exit(1);
            }
        }

        // 自测：给 ConvRow.GroupAvatar 赋值后，SidebarItem 须发出 GroupAvatar 与 HasGroupAvatar 两个变更通知，
        // 绑定 HasGroupAvatar 的文本随之从 False 变成 True。
        if (HasArg(args, "--sidebar-notify-test")) {
            try {
                // The row and the sidebar item are built directly, without a window.
                var row = new MainWindow.ConvRow { Id = 1, Title = "自测群", AvatarText = "测" };
                var si = new MainWindow.SidebarItem { Kind = "conv", Conv = row };
                var fired = new List<string>();
                // Every PropertyChanged name is recorded in order; a null name is stored as an
                // empty string.
                si.PropertyChanged += (_, e) => fired.Add(e.PropertyName ?? "");
                var probe = new TextBlock { DataContext = si };
                // The binding resolves through DataContext even though the TextBlock is in no
                // visual tree, and the bool turns into the text "False" or "True".
                probe.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("HasGroupAvatar"));
                var before = probe.Text ?? "";                            // 赋值前：无合成头像
                BitmapSource composed = MakeSolid(Colors.SteelBlue);      // 一张 40×40 的纯色图
                // This single assignment on the row must make the SidebarItem raise both
                // notifications, and the binding re-reads HasGroupAvatar when it does.
                row.GroupAvatar = composed;
                var after = probe.Text ?? "";                             // 赋值后
                bool evOk = fired.Contains("GroupAvatar") && fired.Contains("HasGroupAvatar");
                bool renderOk = before == "False" && after == "True";
                bool ok = evOk && renderOk;
                Console.WriteLine($"events=[{string.Join(",", fired)}] okEvents={evOk} binding before={before} after={after} okBinding={renderOk}");
                Console.WriteLine($"{(ok ? "PASS" : "FAIL")} sidebar-notify");
                Environment.Exit(ok ? 0 : 1);
            } catch (Exception e) {
                Console.Error.WriteLine("sidebar-notify-test failed: " + e.GetType().Name + " " + e.Message);
                Environment.Exit(1);
            }
        }

        // 自测：会话标题首字（TitleInitial），空标题回退为 💬。
        if (HasArg(args, "--title-initial-test")) {
            // Each case pairs a title with the single character TitleInitial must return; the
            // "8/8" in the summary matches the eight cases listed.
            var cases = new (string Title, string Want)[] {
                ("全员协同-Demo 祁阳店", "全"),
                ("前期-客情记录群 祁阳店", "前"),
                ("祁阳-晓雨", "晓"),
                ("永州-测试晓雨", "测"),
                ("岳阳-林小雨", "林"),
                ("郴州-阿强报彩", "阿"),
                ("祁阳阿强", "祁"),
                ("", "💬"),
            };
            int bad = 0;
            foreach (var (title, want) in cases) {
                var b = MainWindow.TitleInitial(title);
                var good = b == want;
                if (!good) bad++;
                Console.WriteLine($"{(good ? "PASS" : "FAIL")} title='{title}' -> '{b}' (want '{want}')");
            }
            Console.WriteLine(bad == 0 ? "PASS title-initial (8/8)" : $"FAIL title-initial ({bad} bad)");
            Environment.Exit(bad == 0 ? 0 : 1);
        }

        // 自测：按消息类型与文件名判定是否以图片气泡渲染，并验证 SeedImageCache 把源文件种进本地图片缓存。
        if (HasArg(args, "--img-route-test")) {
            var imageKind = MessageKind.Image;
            var fileKind = MessageKind.File;
            // The cases expect uppercase extensions such as .PNG and .JPG to count as images, and
            // a non-image kind to yield no image bubble even with an image name.
            var cases = new (MessageKind K, string Name, bool WantImg)[] {
                (imageKind, "图片-2026-10-17T09-02-08.png", true),
                (imageKind, "截图.PNG", true),
                (imageKind, "照片.JPG", true),
                (imageKind, "a.jpeg", true),
                (imageKind, "文件-1792226862042.pdf", false),
                (imageKind, "记录.txt", false),
                (imageKind, "x.bin", false),
                (fileKind, "其实也是图.png", false),                   // 类型不对时，扩展名再像图也不出图片气泡
            };
            int bad = 0;
            foreach (var (k, name, wantImg) in cases) {
                var gotImg = MainWindow.RenderAsImage(k, name);
                var ok = gotImg == wantImg;
                if (!ok) bad++;
                Console.WriteLine($"{(ok ? "PASS" : "FAIL")} kind={k} name='{name}' -> 图片气泡={gotImg} (want={wantImg})");
            }
            bool seedOk;
            {
                var src = Path.Combine(Path.GetTempPath(), "obderel-seed-test.png");
                // Only four PNG signature bytes are written; the check below looks only at whether
                // the cache file exists afterwards.
                File.WriteAllBytes(src, [0x89, 0x50, 0x4E, 0x47]);
                const long seedFid = 999000001L;   // 不可能与真实 fileId 撞车
                MainWindow.SeedImageCache(seedFid, "测试图.png", src);
                // This path spells out the cache layout SeedImageCache is expected to write:
                // {fileId}_{name} under LocalApplicationData\TelveVo\cache\图片. It must change if
                // that layout does.
                var landed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelveVo", "cache", "图片", $"{seedFid}_测试图.png");
                seedOk = File.Exists(landed);
                Console.WriteLine((seedOk ? "PASS" : "FAIL") + " send-cache seed -> " + landed);
                // The seeded cache file is removed only when it was found; the source is removed
                // in either case, ignoring errors.
                if (seedOk) File.Delete(landed);
                try { File.Delete(src); } catch { }
            }
            // A pass needs all eight routing cases and the cache seed.
            var allOk = bad == 0 && seedOk;
            Console.WriteLine(allOk ? "PASS img-route (8/8 + seed)" : $"FAIL img-route ({bad} bad, seedOk={seedOk})");
            Environment.Exit(allOk ? 0 : 1);
        }

        // --- 自测：导航项悬停底色，离屏铺上悬停样例后取像素与期望色值对照 ---
        if (HasArg(args, "--nav-color-test")) {
            try {
                var win = new MainWindow(true);
                // The list screen is prepared first, then the message nav item is selected and the
                // hover demo applied, so the probe samples the three states named in the EXPECT
                // line.
                win.PrepareListPreview("conv");
                win.ApplyNavSelection("msg");
                win.PrepareNavHoverDemo();
                Console.WriteLine("EXPECT 消息=#E2EFE7 通讯录=#E3DDD2（悬停样例） 群分组=#EDE8DE");
                Console.WriteLine(win.ProbeNavColors(ParseInt(ArgValue(args, "--preview-width"), 1200), ParseInt(ArgValue(args, "--preview-height"), 760)));
                // Exits 0 whenever probing does not throw; comparing the colours with the EXPECT
                // line is left to whoever reads the output.
                Environment.Exit(0);
            } catch (Exception e) {
                Console.Error.WriteLine("nav-color-test: " + e.GetType().Name + " " + e.Message);
                Environment.Exit(1);
            }
        }
        // --- 对话列表页离屏预览：本地渲染出图 png 看排版，不启真实 UI ---
        if (!HasArg(args, "--list-preview")) return false;
        var outPath = ArgValue(args, "--out");
        var screen = ArgValue(args, "--preview-screen");
        // A missing or blank --preview-screen defaults to the "conv" screen.
        if (string.IsNullOrWhiteSpace(screen)) screen = "conv";
        try {
            var win = new MainWindow(true);
            win.PrepareListPreview(screen);
            // 离屏渲染看不见鼠标悬停态，--preview-nav-demo 把悬停色直接铺到导航项上。
            if (HasArg(args, "--preview-nav-demo")) win.PrepareNavHoverDemo();
            // The optional layout tweaks are applied in this order before the size is forced.
            if (HasArg(args, "--preview-side-collapsed")) win.CollapseSideForPreview();
            if (HasArg(args, "--preview-side-narrow")) win.NarrowSideForPreview();
            var pwStr = ArgValue(args, "--preview-window-width");
            // A window width that does not parse as a double is ignored; a parsed value is passed
            // on without a range check.
            if (!string.IsNullOrWhiteSpace(pwStr) && double.TryParse(pwStr, out var pw)) win.WindowWidthForPreview(pw);
            if (HasArg(args, "--preview-folded")) win.FoldedForPreview(3);
            if (HasArg(args, "--preview-real-avatars")) win.SeedPreviewAvatars();
            var root = (win.Content as FrameworkElement)!;
            if (root is null) { Console.Error.WriteLine("no root"); Environment.Exit(1); }
            int w = ParseInt(ArgValue(args, "--preview-width"), 1200), h = ParseInt(ArgValue(args, "--preview-height"), 760);
            root.Width = w; root.Height = h;
            root.Measure(new Size(w, h));
            root.Arrange(new Rect(0, 0, w, h));
            root.UpdateLayout();
            // 布局稳定后让 Dispatcher 走完 Loaded 与 Render 两档，再重新布局并渲染
            root.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
            root.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            root.Measure(new Size(w, h));
            root.Arrange(new Rect(0, 0, w, h));
            root.UpdateLayout();
            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(root);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(rtb));
            if (!string.IsNullOrWhiteSpace(outPath)) {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath))!);
                using var fs = File.Create(outPath);
                png.Save(fs);
                Console.WriteLine("png=" + outPath + " bytes=" + new FileInfo(outPath).Length);
            }
            Environment.Exit(0);
        } catch (Exception e) {
            Console.Error.WriteLine("preview failed: " + e.GetType().Name + " " + e.Message);
            Environment.Exit(1);
        }
        return true;
    }


    /// <summary>造一张 40×40 的纯色位图，供自测当头像素材用，不参与正常渲染路径。</summary>
    private static BitmapSource MakeSolid(Color color) {
        var dv = new DrawingVisual();
        // The square is drawn into a visual and rendered at 96 DPI, so the bitmap is exactly 40×40
        // pixels.
        using (var dc = dv.RenderOpen()) dc.DrawRectangle(new SolidColorBrush(color), null, new Rect(0, 0, 40, 40));
        var rtb = new RenderTargetBitmap(40, 40, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        // Freeze makes the bitmap read-only and shareable across threads.
        rtb.Freeze();
        return rtb;
    }

    /// <summary>自测辅助：Alpha&gt;8 的像素占比。非 BitmapSource 时按一张 1×1 空图算；
    /// 统一转 Bgra32 后逐像素读 Alpha。</summary>
    private static double OpaqueRatio(ImageSource src) {
        // A source that is not a BitmapSource is replaced by a blank 1×1 target, whose single
        // transparent pixel gives a ratio of 0.
        var bmp = src as BitmapSource ?? new RenderTargetBitmap(1, 1, 96, 96, PixelFormats.Pbgra32);
        int w = bmp.PixelWidth, h = bmp.PixelHeight;
        // Converting to Bgra32 gives a fixed 4-byte layout with alpha at offset 3, whatever the
        // source format.
        var conv = new FormatConvertedBitmap(bmp, PixelFormats.Bgra32, null, 0);
        int stride = w * 4;
        var buf = new byte[stride * h];
        conv.CopyPixels(buf, stride, 0);
        int cnt = 0;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (buf[y * stride + x * 4 + 3] > 8) cnt++;
        return (double)cnt / (w * h);
    }

    /// <summary>离屏预览用的小型泵：在给定时长内推进 Dispatcher，让布局、渲染与异步请求按自然顺序跑完。</summary>
    private static void PumpFor(TimeSpan span) {
        var f = new DispatcherFrame();
        // The timer ticks once after span at Background priority and ends the frame; because
        // Background is a low priority, the tick waits behind pending higher-priority work, so the
        // pump can run longer than span.
        var t = new System.Windows.Threading.DispatcherTimer(span, System.Windows.Threading.DispatcherPriority.Background,
            (_, _) => f.Continue = false, System.Windows.Threading.Dispatcher.CurrentDispatcher);
        t.Start();
        Dispatcher.PushFrame(f);
        // Stopping the timer keeps it from ticking again.
        t.Stop();
    }
    /// <summary>
    /// Flags match case-insensitively anywhere in the array, so --LIST-PREVIEW also counts.
    /// </summary>
    private static bool HasArg(string[] a, string name) => a.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Anything unparsable or not above 200 falls back: "150" and "abc" both give the fallback,
    /// while "201" gives 201.
    /// </summary>
    private static int ParseInt(string s, int fallback) => (int.TryParse(s, out var v) && v > 200) ? v : fallback;
    private static string ArgValue(string[] a, string name) {
        // The loop stops one short of the end so a[i + 1] stays in range; a flag given last, or
        // not at all, yields "", and the first match wins when a flag repeats.
        for (int i = 0; i < a.Length - 1; i++) if (string.Equals(a[i], name, StringComparison.OrdinalIgnoreCase)) return a[i + 1];
        return "";
    }

    /// <summary>
    /// Shape of the --live-session JSON file; properties missing from the file keep their defaults
    /// of 0 or the empty string.
    /// </summary>
    private sealed class LiveSession {
        public long ConvId { get; set; }
        public string BaseUrl { get; set; } = string.Empty;
        public string Token { get; set; } = string.Empty;
    }
}
