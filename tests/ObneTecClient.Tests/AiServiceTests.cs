using ObneTec.Client;
using ObneTec.Client.Services;
using Xunit;

namespace ObneTecClient.Tests;

/// <summary>The AI service's rules that every cloud job rests on, through BusinessApi against the /ai stand-in.</summary>
public class AiServiceTests
{
    private static BusinessChatMessage[] Ask(string text) => [BusinessChatMessage.Text("user", text)];

    [Fact]
    public async Task AShortBalanceIsRefusedAndNotSentAgain()
    {
        var (phone, token) = await SignInTests.SignUpAsync();
        using var api = new BusinessApi(() => token);
        await api.ChatAsync(Ask("第一句"));
        await api.ChatAsync(Ask("第二句"));
        var refused = await Assert.ThrowsAsync<BusinessApiException>(() => api.ChatAsync(Ask("第三句")));
        Assert.Equal("insufficient_points", refused.Code);
        Assert.Equal(BusinessRequestState.Rejected, refused.RequestState);
        Assert.Contains(" call=3 ", StandInHost.WaitForLine("llm_proxy user=" + phone + " "));
    }

    [Fact]
    public async Task ALostSessionIsRecoveredOnceAndTheCallGoesThrough()
    {
        var (phone, token) = await SignInTests.SignUpAsync();
        // Signing in again ends the first session, as a sign-in on another device does.
        using (var again = await OnlineApi.LoginAsync(phone, "secret1"))
            Assert.True(again!.RootElement.GetProperty("ok").GetBoolean());
        // As the client runs it: the signed-in user's token, renewed by a silent sign-in.
        App.CurrentUser = new UserContext { Username = phone, SessionToken = token };
        var recoveries = 0;
        BusinessApi.SessionRecovery = async ct =>
        {
            recoveries++;
            using var login = await OnlineApi.LoginAsync(phone, "secret1", ct);
            App.CurrentUser.SessionToken = login!.RootElement.GetProperty("session_token").GetString()!;
            return true;
        };
        try
        {
            using var api = new BusinessApi(() => App.CurrentUser?.SessionToken ?? "");
            var reply = await api.ChatAsync(Ask("会话过期后再问一次"));
            Assert.Contains("会话过期后再问一次", reply.Content);
            Assert.Equal(1, recoveries);
            Assert.Equal(50, App.CurrentUser.Points);
        }
        finally
        {
            BusinessApi.SessionRecovery = null;
            App.CurrentUser = null;
        }
    }
}
