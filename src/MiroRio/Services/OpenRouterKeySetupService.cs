using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using MiroRio.Core.Api;
using MiroRio.Models;
using MiroRio.Views;

namespace MiroRio.Services;

/// <summary>
/// 設定金鑰：先問有沒有金鑰；有就貼上，沒有就開 OpenRouter 視窗，在裡面貼上金鑰，
/// 或由 OpenRouter 回呼的 code 換成金鑰。任何一步取消都回傳沒有金鑰、也沒有錯誤。
/// </summary>
public sealed class OpenRouterKeySetupService(Func<Window?> ownerProvider, IOpenRouterApi openRouter) : IOpenRouterKeySetupService
{
    public async Task<OpenRouterKeySetupResult> ObtainKeyAsync()
    {
        if (ownerProvider() is not { } owner) return new OpenRouterKeySetupResult(null);

        // Closing the choice dialog yields null, which is neither choice and reaches the no-key
        // return below.
        var choice = await new OpenRouterKeyChoiceDialog().ShowDialog<OpenRouterKeyChoice?>(owner);
        if (choice == OpenRouterKeyChoice.HaveKey)
            return new OpenRouterKeySetupResult(await new OpenRouterKeyPasteDialog().ShowDialog<string?>(owner));
        if (choice != OpenRouterKeyChoice.NeedKey) return new OpenRouterKeySetupResult(null);

        // The request's code verifier is kept here because the window hands back only the code,
        // and the exchange needs both.
        var request = OpenRouterOAuth.BuildAuthorizeRequest();
        var window = new OpenRouterAuthWebViewWindow(request.AuthorizeUri);
        await window.ShowDialog(owner);
        // A key pasted in the window wins over any callback code.
        if (window.ResultKey is { } key) return new OpenRouterKeySetupResult(key);
        if (window.ResultCode is not { } code) return new OpenRouterKeySetupResult(null);

        // A failed exchange keeps its detail, so the caller reports a failure rather than a
        // cancel.
        var exchange = await openRouter.ExchangeCodeAsync(code, request.CodeVerifier);
        return exchange.Success ? new OpenRouterKeySetupResult(exchange.Key) : new OpenRouterKeySetupResult(null, exchange.Detail);
    }
}
