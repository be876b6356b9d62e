namespace TelveVo.Client;

// Stage 1 only: the two fields of App.xaml.cs that LogFiles reads, while App.xaml.cs is still out
// of the build. This file goes when App.xaml.cs comes in.
public partial class App
{
    internal static volatile string LastAction = "";
    internal static long LastConversationId;
}
