/*
 * Checks ObderelApi's request paths, JSON bodies and response reading against a TestServer:
 * message paging, sending with mentions and a reply, and card form submits with their failure
 * message. It also tests quick-form templates through TryParseForm and FormDef.Build, and
 * AutoLogin's decision on resuming a saved session.
 */
using TelveVo.Client.Services;
using TelveVo.Shared;

namespace TelveVo.Client.Tests;

/// <summary>The DTOs as the server writes and reads them, through ObderelApi's own calls.</summary>
public class ContractTests
{
    [Fact]
    public async Task Messages_are_read_from_a_page_and_sent_with_their_mentions()
    {
        // A success envelope whose data holds hasMore and items. Each item's content is itself a
        // JSON string, so its quotes are escaped twice.
        const string page = "{\"success\":true,\"data\":{\"hasMore\":true,\"items\":[" +
            "{\"id\":11,\"conversationId\":5,\"senderUserId\":7,\"senderName\":\"Ann\",\"kind\":4," +
            "\"content\":\"{\\\"title\\\":\\\"T\\\"}\",\"createdAt\":\"2026-12-01T10:00:00\",\"mentions\":[8]," +
            "\"reactions\":[{\"emoji\":\"👍\",\"count\":2,\"userIds\":[7,8]}]}]}}";
        // GET requests get the page; anything else, here the send, gets an envelope with id 12.
        using var server = new TestServer(r => r.Method == "GET" ? (200, page) : (200, "{\"success\":true,\"data\":{\"id\":12}}"));
        var api = new ObderelApi();
        api.SetBaseUrl(server.BaseUrl);

        var res = await api.GetMessagesAsync(5, beforeId: 20);
        // Paging always asks for limit=50 and adds beforeId as a query parameter.
        Assert.Equal("/api/conversations/5/messages?limit=50&beforeId=20", server.Requests.Last().PathAndQuery);
        Assert.True(res.Data!.HasMore);
        var m = Assert.Single(res.Data.Items);
        Assert.Equal(MessageKind.Card, m.Kind);   // the server sends kind 4 for a card
        Assert.Equal(new List<int> { 8 }, m.Mentions);
        Assert.Equal(new List<int> { 7, 8 }, Assert.Single(m.Reactions).UserIds);

        var sent = await api.SendAsync(5, "hi @Bo", "c-1", MessageKind.Text, new List<int> { 8 }, replyToId: 11);
        Assert.Equal(12, sent.Data!.Id);
        var body = server.Requests.Last().Body;
        // Request bodies use PascalCase property names while the responses above are camelCase;
        // both spellings are checked.
        Assert.Contains("\"ClientMessageId\":\"c-1\"", body);
        Assert.Contains("\"Mentions\":[8]", body);
        Assert.Contains("\"ReplyToId\":11", body);
    }

    [Fact]
    public async Task A_card_submit_carries_each_field_with_its_status()
    {
        // A failed envelope, to check that SubmitCardFormAsync returns (null, server message)
        // instead of throwing.
        using var server = new TestServer(_ => (200, "{\"success\":false,\"message\":\"卡片已过期\"}"));
        var api = new ObderelApi();
        api.SetBaseUrl(server.BaseUrl);
        var dto = new CardSubmitDto { CardMessageId = 930, SubmitId = "fb" };
        // A blank field is still sent, with its Status of missing and its Source.
        dto.Fields.Add(new CardFieldValue { Key = "deal", Label = "是否成交", Value = "", Status = "missing", Source = "human" });

        var (msg, err) = await api.SubmitCardFormAsync(dto);
        Assert.Null(msg);
        Assert.Equal("卡片已过期", err);
        var req = server.Requests.Single();
        Assert.Equal("/api/bot/form-submit", req.PathAndQuery);
        Assert.Contains("\"CardMessageId\":930", req.Body);
        Assert.Contains("\"Status\":\"missing\"", req.Body);
    }

    [Fact]
    public void A_quick_form_fills_its_template()
    {
        // Placeholders are filled by key from the dictionary, including keys that no field
        // declares. The header and each body line are joined with \n.
        var def = ObderelApi.TryParseForm("{\"title\":\"邀约\",\"header\":\"【{_门店}】{_我}\",\"body\":[\"客户：{name}\",\"日期：{date}\"]," +
                                          "\"fields\":[{\"key\":\"name\",\"label\":\"客户\",\"required\":true}]}")!;
        Assert.True(Assert.Single(def.Fields).Required);
        var text = def.Build(new Dictionary<string, string> { ["_门店"] = "本店", ["_我"] = "安安", ["name"] = "王女士", ["date"] = "12.1" });
        Assert.Equal("【本店】安安\n客户：王女士\n日期：12.1", text);
        // Text that is not JSON gives null rather than an exception.
        Assert.Null(ObderelApi.TryParseForm("not json"));
    }

    [Fact]
    public void A_quick_form_builds_nothing_while_a_required_field_is_blank()
    {
        var def = new FormDef { Body = { "客户：{name}" }, Fields = { new FormField { Key = "name", Required = true } } };
        // A required field holding only whitespace counts as blank, so Build returns an empty
        // string.
        Assert.Equal("", def.Build(new Dictionary<string, string> { ["name"] = " " }));
    }

    [Fact]
    public void Auto_login_resumes_only_a_remembered_unexpired_session()
    {
        var ok = new AccountEntry { Server = "http://s", Username = "ann", DisplayName = "安安", Token = "t" };
        Assert.Equal(ResumeVerdict.Resume, AutoLogin.Decide(ok, true));
        // A false second argument gives Disabled even for a complete account.
        Assert.Equal(ResumeVerdict.Disabled, AutoLogin.Decide(ok, false));
        Assert.Equal(ResumeVerdict.NoAccount, AutoLogin.Decide(null, true));
        Assert.Equal(ResumeVerdict.NoToken, AutoLogin.Decide(new AccountEntry { Server = "http://s" }, true));
        // Without a username the verdict is NoAccount even though a token is there; with a server
        // but no token it is NoToken.
        Assert.Equal(ResumeVerdict.NoAccount, AutoLogin.Decide(new AccountEntry { Token = "t" }, true));

        // A token with 30 seconds still left already counts as expired.
        var old = new AccountEntry { Server = "http://s", Username = "ann", DisplayName = "安安", Token = "t", TokenExpiresAt = DateTime.Now.AddSeconds(30) };
        Assert.Equal(ResumeVerdict.Expired, AutoLogin.Decide(old, true));
        Assert.Contains("「安安」的登录已经过期了", AutoLogin.NoticeFor(ResumeVerdict.Expired, old));
        // NoticeFor only returns text for verdicts that need one; Resume gets null.
        Assert.Null(AutoLogin.NoticeFor(ResumeVerdict.Resume, ok));
    }
}
