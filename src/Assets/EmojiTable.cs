/*
 * Supplies the dictionary that EmojiPainter.TryFile consults to turn an emoji string into the file
 * name of a bundled PNG under the Assets/emoji pack resource folder. Keys are bare emoji
 * characters without presentation selectors or skin tones, which is why TryFile strips those and
 * retries after an exact miss.
 */
using System.Collections.Generic;

namespace TelveVo.Client.Assets
{
    /// <summary>
    /// Holds only the map, which is built by the static initializer the first time the class is
    /// touched, before that first lookup completes.
    /// </summary>
    internal static class EmojiTable
    {
        /// <summary>
        /// Keys are compared with the default ordinal string equality, so a key matches only
        /// identical text. The shown values follow "u" + uppercase hex code point + ".png", as "☀"
        /// maps to u2600.png. The indexer-style initializer overwrites on a repeated key instead of
        /// throwing, so a duplicate silently keeps the later file. A new entry only shows art if
        /// its PNG is included as a resource, or Has turns true while Image returns null. Split
        /// must also recognize its first code point through IsEmojiBase.
        /// </summary>
        public static readonly Dictionary<string, string> Map = new Dictionary<string, string>
        {
            ["⌛"] = "u231B.png", ["⏰"] = "u23F0.png", ["⏳"] = "u23F3.png", ["☀"] = "u2600.png",
            ["☃"] = "u2603.png", ["☕"] = "u2615.png", ["☝"] = "u261D.png", ["♻"] = "u267B.png",
            ["⚙"] = "u2699.png", ["⚠"] = "u26A0.png", ["⚡"] = "u26A1.png", ["⛄"] = "u26C4.png",
            ["⛅"] = "u26C5.png", ["⛈"] = "u26C8.png", ["⛔"] = "u26D4.png", ["⛲"] = "u26F2.png",
            ["✅"] = "u2705.png", ["✈"] = "u2708.png", ["✋"] = "u270B.png", ["✌"] = "u270C.png",
            ["✍"] = "u270D.png", ["✏"] = "u270F.png", ["✓"] = "u2713.png", ["✨"] = "u2728.png",
            ["❄"] = "u2744.png", ["❌"] = "u274C.png", ["❓"] = "u2753.png", ["❗"] = "u2757.png",
            ["❣"] = "u2763.png", ["❤"] = "u2764.png", ["⭐"] = "u2B50.png",
            ["🀄"] = "u1F004.png", ["🃏"] = "u1F0CF.png", ["🆒"] = "u1F192.png", ["🆓"] = "u1F193.png",
            ["🆕"] = "u1F195.png", ["🆗"] = "u1F197.png", ["🌈"] = "u1F308.png", ["🌙"] = "u1F319.png",
            ["🌟"] = "u1F31F.png", ["🌤"] = "u1F324.png", ["🌧"] = "u1F327.png", ["🌸"] = "u1F338.png",
            ["🌽"] = "u1F33D.png", ["🌿"] = "u1F33F.png", ["🍅"] = "u1F345.png", ["🍇"] = "u1F347.png",
            ["🍈"] = "u1F348.png", ["🍉"] = "u1F349.png", ["🍊"] = "u1F34A.png", ["🍋"] = "u1F34B.png",
            ["🍌"] = "u1F34C.png", ["🍍"] = "u1F34D.png", ["🍎"] = "u1F34E.png", ["🍑"] = "u1F351.png",
            ["🍒"] = "u1F352.png", ["🍓"] = "u1F353.png", ["🍩"] = "u1F369.png", ["🍪"] = "u1F36A.png",
            ["🍫"] = "u1F36B.png", ["🍬"] = "u1F36C.png", ["🍭"] = "u1F36D.png", ["🍮"] = "u1F36E.png",
            ["🍰"] = "u1F370.png", ["🍵"] = "u1F375.png", ["🍷"] = "u1F377.png", ["🍸"] = "u1F378.png",
            ["🍹"] = "u1F379.png", ["🍺"] = "u1F37A.png", ["🍻"] = "u1F37B.png", ["🍿"] = "u1F37F.png",
            ["🎀"] = "u1F380.png", ["🎁"] = "u1F381.png", ["🎂"] = "u1F382.png", ["🎃"] = "u1F383.png",
            ["🎈"] = "u1F388.png", ["🎉"] = "u1F389.png", ["🎊"] = "u1F38A.png", ["🎖"] = "u1F396.png",
            ["🎠"] = "u1F3A0.png", ["🎡"] = "u1F3A1.png", ["🎢"] = "u1F3A2.png", ["🎤"] = "u1F3A4.png",
            ["🎥"] = "u1F3A5.png", ["🎧"] = "u1F3A7.png", ["🎨"] = "u1F3A8.png", ["🎪"] = "u1F3AA.png",
            ["🎬"] = "u1F3AC.png", ["🎭"] = "u1F3AD.png", ["🎮"] = "u1F3AE.png", ["🎯"] = "u1F3AF.png",
            ["🎰"] = "u1F3B0.png", ["🎲"] = "u1F3B2.png", ["🎳"] = "u1F3B3.png", ["🎴"] = "u1F3B4.png",
            ["🎵"] = "u1F3B5.png", ["🎶"] = "u1F3B6.png", ["🎷"] = "u1F3B7.png", ["🎸"] = "u1F3B8.png",
            ["🎹"] = "u1F3B9.png", ["🎺"] = "u1F3BA.png", ["🎻"] = "u1F3BB.png", ["🎼"] = "u1F3BC.png",
            ["🏅"] = "u1F3C5.png", ["🏆"] = "u1F3C6.png", ["🏍"] = "u1F3CD.png", ["🏎"] = "u1F3CE.png",
            ["🏓"] = "u1F3D3.png", ["🏖"] = "u1F3D6.png", ["🏠"] = "u1F3E0.png", ["🏡"] = "u1F3E1.png",
            ["🏢"] = "u1F3E2.png", ["🏥"] = "u1F3E5.png", ["🏨"] = "u1F3E8.png", ["🏪"] = "u1F3EA.png",
            ["🏫"] = "u1F3EB.png", ["🏬"] = "u1F3EC.png", ["🏭"] = "u1F3ED.png", ["🏰"] = "u1F3F0.png",
            ["🏷"] = "u1F3F7.png", ["🐱"] = "u1F431.png", ["🐶"] = "u1F436.png", ["🐻"] = "u1F43B.png",
            ["👀"] = "u1F440.png", ["👁"] = "u1F441.png", ["👂"] = "u1F442.png", ["👃"] = "u1F443.png",
            ["👄"] = "u1F444.png", ["👅"] = "u1F445.png", ["👆"] = "u1F446.png", ["👇"] = "u1F447.png",
            ["👈"] = "u1F448.png", ["👉"] = "u1F449.png", ["👋"] = "u1F44B.png", ["👌"] = "u1F44C.png",
            ["👍"] = "u1F44D.png", ["👎"] = "u1F44E.png", ["👏"] = "u1F44F.png", ["👤"] = "u1F464.png",
            ["👥"] = "u1F465.png", ["👦"] = "u1F466.png", ["👧"] = "u1F467.png", ["👨"] = "u1F468.png",
            ["👩"] = "u1F469.png", ["👶"] = "u1F476.png", ["👹"] = "u1F479.png", ["👺"] = "u1F47A.png",
            ["👻"] = "u1F47B.png", ["👽"] = "u1F47D.png", ["👾"] = "u1F47E.png", ["👿"] = "u1F47F.png",
            ["💅"] = "u1F485.png", ["💓"] = "u1F493.png", ["💔"] = "u1F494.png", ["💕"] = "u1F495.png",
            ["💖"] = "u1F496.png", ["💗"] = "u1F497.png", ["💘"] = "u1F498.png", ["💙"] = "u1F499.png",
            ["💚"] = "u1F49A.png", ["💛"] = "u1F49B.png", ["💜"] = "u1F49C.png", ["💝"] = "u1F49D.png",
            ["💞"] = "u1F49E.png", ["💟"] = "u1F49F.png", ["💡"] = "u1F4A1.png", ["💩"] = "u1F4A9.png",
            ["💪"] = "u1F4AA.png", ["💬"] = "u1F4AC.png", ["💯"] = "u1F4AF.png", ["💰"] = "u1F4B0.png",
            ["💳"] = "u1F4B3.png", ["💵"] = "u1F4B5.png", ["💻"] = "u1F4BB.png", ["💼"] = "u1F4BC.png",
            ["💾"] = "u1F4BE.png", ["💿"] = "u1F4BF.png", ["📀"] = "u1F4C0.png", ["📁"] = "u1F4C1.png",
            ["📂"] = "u1F4C2.png", ["📅"] = "u1F4C5.png", ["📆"] = "u1F4C6.png", ["📈"] = "u1F4C8.png",
            ["📉"] = "u1F4C9.png", ["📊"] = "u1F4CA.png", ["📋"] = "u1F4CB.png", ["📌"] = "u1F4CC.png",
            ["📍"] = "u1F4CD.png", ["📕"] = "u1F4D5.png", ["📗"] = "u1F4D7.png", ["📘"] = "u1F4D8.png",
            ["📙"] = "u1F4D9.png", ["📝"] = "u1F4DD.png", ["📞"] = "u1F4DE.png", ["📡"] = "u1F4E1.png",
            ["📢"] = "u1F4E2.png", ["📣"] = "u1F4E3.png", ["📥"] = "u1F4E5.png", ["📦"] = "u1F4E6.png",
            ["📫"] = "u1F4EB.png", ["📬"] = "u1F4EC.png", ["📭"] = "u1F4ED.png", ["📮"] = "u1F4EE.png",
            ["📯"] = "u1F4EF.png", ["📱"] = "u1F4F1.png", ["📲"] = "u1F4F2.png", ["📸"] = "u1F4F8.png",
            ["📹"] = "u1F4F9.png", ["🔄"] = "u1F504.png", ["🔋"] = "u1F50B.png", ["🔌"] = "u1F50C.png",
            ["🔑"] = "u1F511.png", ["🔔"] = "u1F514.png", ["🔕"] = "u1F515.png", ["🔜"] = "u1F51C.png",
            ["🔤"] = "u1F524.png", ["🔥"] = "u1F525.png", ["🔦"] = "u1F526.png", ["🔴"] = "u1F534.png",
            ["🔵"] = "u1F535.png", ["🔶"] = "u1F536.png", ["🔷"] = "u1F537.png", ["🔸"] = "u1F538.png",
            ["🔹"] = "u1F539.png", ["🕹"] = "u1F579.png", ["🖊"] = "u1F58A.png", ["🖐"] = "u1F590.png",
            ["🖖"] = "u1F596.png", ["🖤"] = "u1F5A4.png", ["🖥"] = "u1F5A5.png", ["🖨"] = "u1F5A8.png",
            ["🖼"] = "u1F5BC.png", ["🗑"] = "u1F5D1.png", ["😀"] = "u1F600.png", ["😁"] = "u1F601.png",
            ["😂"] = "u1F602.png", ["😃"] = "u1F603.png", ["😄"] = "u1F604.png", ["😅"] = "u1F605.png",
            ["😆"] = "u1F606.png", ["😇"] = "u1F607.png", ["😈"] = "u1F608.png", ["😉"] = "u1F609.png",
            ["😊"] = "u1F60A.png", ["😋"] = "u1F60B.png", ["😌"] = "u1F60C.png", ["😍"] = "u1F60D.png",
            ["😎"] = "u1F60E.png", ["😏"] = "u1F60F.png", ["😐"] = "u1F610.png", ["😑"] = "u1F611.png",
            ["😒"] = "u1F612.png", ["😓"] = "u1F613.png", ["😔"] = "u1F614.png", ["😕"] = "u1F615.png",
            ["😖"] = "u1F616.png", ["😗"] = "u1F617.png", ["😘"] = "u1F618.png", ["😙"] = "u1F619.png",
            ["😚"] = "u1F61A.png", ["😛"] = "u1F61B.png", ["😜"] = "u1F61C.png", ["😝"] = "u1F61D.png",
            ["😞"] = "u1F61E.png", ["😟"] = "u1F61F.png", ["😠"] = "u1F620.png", ["😡"] = "u1F621.png",
            ["😢"] = "u1F622.png", ["😣"] = "u1F623.png", ["😤"] = "u1F624.png", ["😥"] = "u1F625.png",
            ["😦"] = "u1F626.png", ["😧"] = "u1F627.png", ["😨"] = "u1F628.png", ["😩"] = "u1F629.png",
            ["😪"] = "u1F62A.png", ["😫"] = "u1F62B.png", ["😬"] = "u1F62C.png", ["😭"] = "u1F62D.png",
            ["😮"] = "u1F62E.png", ["😯"] = "u1F62F.png", ["😰"] = "u1F630.png", ["😱"] = "u1F631.png",
            ["😲"] = "u1F632.png", ["😳"] = "u1F633.png", ["😴"] = "u1F634.png", ["😵"] = "u1F635.png",
            ["😶"] = "u1F636.png", ["😷"] = "u1F637.png", ["🙁"] = "u1F641.png", ["🙂"] = "u1F642.png",
            ["🙃"] = "u1F643.png", ["🙄"] = "u1F644.png", ["🙌"] = "u1F64C.png", ["🙏"] = "u1F64F.png",
            ["🚀"] = "u1F680.png", ["🚌"] = "u1F68C.png", ["🚎"] = "u1F68E.png", ["🚐"] = "u1F690.png",
            ["🚑"] = "u1F691.png", ["🚒"] = "u1F692.png", ["🚓"] = "u1F693.png", ["🚕"] = "u1F695.png",
            ["🚗"] = "u1F697.png", ["🚙"] = "u1F699.png", ["🚚"] = "u1F69A.png", ["🚛"] = "u1F69B.png",
            ["🚜"] = "u1F69C.png", ["🚪"] = "u1F6AA.png", ["🚫"] = "u1F6AB.png", ["🚲"] = "u1F6B2.png",
            ["🛴"] = "u1F6F4.png", ["🛵"] = "u1F6F5.png", ["🛸"] = "u1F6F8.png",
            ["🟠"] = "u1F7E0.png", ["🟡"] = "u1F7E1.png", ["🟢"] = "u1F7E2.png", ["🟣"] = "u1F7E3.png",
            ["🟪"] = "u1F7EA.png", ["🤌"] = "u1F90C.png", ["🤎"] = "u1F90E.png", ["🤏"] = "u1F90F.png",
            ["🤐"] = "u1F910.png", ["🤑"] = "u1F911.png", ["🤒"] = "u1F912.png", ["🤓"] = "u1F913.png",
            ["🤔"] = "u1F914.png", ["🤕"] = "u1F915.png", ["🤖"] = "u1F916.png", ["🤗"] = "u1F917.png",
            ["🤘"] = "u1F918.png", ["🤙"] = "u1F919.png", ["🤚"] = "u1F91A.png", ["🤝"] = "u1F91D.png",
            ["🤞"] = "u1F91E.png", ["🤟"] = "u1F91F.png", ["🤠"] = "u1F920.png", ["🤡"] = "u1F921.png",
            ["🤢"] = "u1F922.png", ["🤣"] = "u1F923.png", ["🤤"] = "u1F924.png", ["🤥"] = "u1F925.png",
            ["🤧"] = "u1F927.png", ["🤨"] = "u1F928.png", ["🤪"] = "u1F92A.png", ["🤫"] = "u1F92B.png",
            ["🤬"] = "u1F92C.png", ["🤭"] = "u1F92D.png", ["🤮"] = "u1F92E.png", ["🤯"] = "u1F92F.png",
            ["🤳"] = "u1F933.png", ["🥁"] = "u1F941.png", ["🥂"] = "u1F942.png", ["🥇"] = "u1F947.png",
            ["🥈"] = "u1F948.png", ["🥉"] = "u1F949.png", ["🥑"] = "u1F951.png", ["🥕"] = "u1F955.png",
            ["🥝"] = "u1F95D.png", ["🥤"] = "u1F964.png", ["🥥"] = "u1F965.png", ["🥦"] = "u1F966.png",
            ["🥭"] = "u1F96D.png", ["🥰"] = "u1F970.png", ["🥱"] = "u1F971.png", ["🥳"] = "u1F973.png",
            ["🥴"] = "u1F974.png", ["🥵"] = "u1F975.png", ["🥶"] = "u1F976.png", ["🥺"] = "u1F97A.png",
            ["🦵"] = "u1F9B5.png", ["🦶"] = "u1F9B6.png", ["🦷"] = "u1F9B7.png", ["🧁"] = "u1F9C1.png",
            ["🧐"] = "u1F9D0.png", ["🧑"] = "u1F9D1.png", ["🧠"] = "u1F9E0.png", ["🧡"] = "u1F9E1.png",
            ["🧩"] = "u1F9E9.png", ["🧮"] = "u1F9EE.png", ["🩺"] = "u1FA7A.png", ["🫐"] = "u1FAD0.png",
        };
    }
}
