using System.Security.Cryptography;
using IxraRia.Common.Crypto;
using IxraRia.Core.Domain.Entities;
using IxraRia.Core.Domain.Exceptions;
using IxraRia.Core.Domain.ValueObjects;
using IxraRia.DataAccess.Caches;
using IxraRia.DataAccess.Messaging;
using IxraRia.Domain.ApiArgs;
using IxraRia.Domain.ApiArgs.Dto;

namespace IxraRia.DataAccess.Tests;

[Collection(StandInCollection.Name)]
public class AccountTests(StandInFixture fixture) : IAsyncLifetime
{
    public Task InitializeAsync() => fixture.SignInAsync();

    public Task DisposeAsync() => Task.CompletedTask;

    [Fact]
    public async Task Lists_the_accounts_page_by_page_until_an_empty_page()
    {
        var accounts = await DataAccess.CreateAccountClient(fixture.NewAccountCache())
            .GetAccounts(new GetAccountsArgs(null, per: 7, page: null, filterStr: null, timeOut: null, ignoreCached: true));

        Assert.True(accounts.Count >= 30);
        Assert.Equal(accounts.Count, accounts.Select(a => a.Id).Distinct().Count());
        Assert.Contains(accounts, a => a.Id == 5001 && a.Policy.CanCreateDocument);
        Assert.Contains(accounts, a => a.Id == 5030 && a.IsArchived);
    }

    [Fact]
    public void The_account_cache_file_opens_for_this_account_and_not_by_its_cache_name()
    {
        var config = new CacheConfig(fixture.Folder, Guid.NewGuid().ToString("N"), 1, "Account", 6, TimeSpan.Zero);
        new Cache<Account>(config).AddOrUpdate(new Account { Id = 5001, Code = "HTP-0001", FullName = "Alder Holdings LLC" });

        Assert.Equal("Alder Holdings LLC", new Cache<Account>(config).Get(5001)?.FullName);
        Assert.ThrowsAny<CryptographicException>(() => TextFileEncryptor.DecryptFromFile(config.CachePath, nameof(Account)));
    }

    [Fact]
    public async Task Creates_an_account_and_the_cable_signals_the_change()
    {
        var actor = await DataAccess.CreateLoginClient().GetCurrentActor();
        using var cable = new AnyCableClient(fixture.Connection, DataAccess.CreateAccessTokenRefresher(), fixture.Server.BaseUri, useSecureSocket: false);
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var signals = new List<MessageReceivedEventArgs>();
        var created = new TaskCompletionSource<long>(TaskCreationOptions.RunContinuationsAsynchronously);
        cable.ConnectionStateChanged += (_, e) => { if (e.IsConnected) connected.TrySetResult(); };
        cable.MessageReceived += (_, e) =>
        {
            lock (signals) signals.Add(e);
            if (e.MessageType == "clientCreated") created.TrySetResult(e.AccountId);
        };
        _ = Task.Run(cable.RunAsync);
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await Task.Delay(300); // the subscriptions are confirmed

        var args = new CreateAccountArgs(
            new CreateAccountDto("Quill " + Guid.NewGuid().ToString("N")[..6], "Quinn", "Quill", null!, AccountType.Individual),
            actor.Id, actor.ActorType);
        var account = await DataAccess.CreateAccountClient(fixture.NewAccountCache()).CreateAccount(args);

        Assert.Equal(account.Id, await created.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("Quinn Quill", account.FullName);
        await Assert.ThrowsAsync<AccountExistsException>(() => DataAccess.CreateAccountClient(fixture.NewAccountCache()).CreateAccount(args));
        await cable.StopAsync();
    }

    [Fact]
    public async Task Notifies_the_client_about_documents()
    {
        var accounts = DataAccess.CreateAccountClient(fixture.NewAccountCache());

        await accounts.SendBatchClientNotificationAsync(new SendBatchClientNotificationArgs(5001, [8001]));

        Assert.Equal("sent", fixture.Server.State.Docs.Single(d => d.Id == 8001).NotificationState);
    }
}
