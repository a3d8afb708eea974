/*
 * Obtains Microsoft Graph tokens through MSAL, either by interactive sign-in or silently from a
 * previously serialized token cache, and hands each result, the serialized cache and its format
 * label to the shared credentials object. The _tokenCache field carries state between the steps: a
 * refresh loads it from the credentials, the before-access callback feeds it into MSAL, and the
 * after-access callback replaces it whenever MSAL changes the cache. A refresh turns into
 * interactive sign-in when the caller asks for it or when MSAL reports that user interaction is
 * required; other errors are only logged.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
	using System;
	using System.Linq;
	using System.Net.Http;
	using System.Threading;
	using System.Threading.Tasks;

	using Finkit.ManicTime.Shared.Logging;

	using Microsoft.Identity.Client;

	public class Office365Authentication
	{
		private readonly Office365Credentials _globalCredentials;

		private byte[] _tokenCache;

		private const string TokenCacheFormat = "MsalV3";

		public Office365Authentication(Office365Credentials globalCredentials)
		{
			this._globalCredentials = globalCredentials;
		}

		public async Task AuthenticateAsync(CancellationToken cancellationToken)
		{
			var pcaBuilder = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
				.WithAuthority(
					AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount,
					true)
				.WithRedirectUri(AuthenticationConstants.ReplyUri);

			var pca = pcaBuilder.Build();
			// No before-access callback is set here, so sign-in starts from an empty cache; this
			// callback captures what MSAL writes so it can be passed on with the result.
			pca.UserTokenCache.SetAfterAccess(this.TokenCacheAfterAccess);

			var result = await pca.AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
				.ExecuteAsync(cancellationToken);

			this._globalCredentials.SetGlobalCredentials(result, this._tokenCache, TokenCacheFormat);
		}

		public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
		{
			try
			{
				// override with the latest global value
				this._tokenCache = this._globalCredentials.SerializedTokenCache;

				// if no valid token was found, interactively authenticate
				if (shouldAuthenticate)
				{
					await this.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
					return;
				}

				var pca = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
					.WithRedirectUri(AuthenticationConstants.ReplyUri)
					.Build();

				// Registered before the account lookup so that the accounts come from the stored
				// cache rather than from an empty one.
				pca.UserTokenCache.SetBeforeAccess(this.TokenCacheBeforeAccess);
				var accounts = await pca.GetAccountsAsync().ConfigureAwait(false);

				pca.UserTokenCache.SetAfterAccess(this.TokenCacheAfterAccess);

				// With no cached account this passes null, which MSAL answers with
				// MsalUiRequiredException, and the catch block then falls back to interactive
				// sign-in.
				var result = await pca.AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault())
					.ExecuteAsync();
				
				this._globalCredentials.SetGlobalCredentials(result, this._tokenCache, TokenCacheFormat);
			}
			catch (Exception ex)
			{
				if (ex is MsalUiRequiredException)
				{
					// retry the user authentication
					await this.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
				}
				else
				{
					ApplicationLog.WriteError(ex);
				}
			}
		}

		private void TokenCacheBeforeAccess(TokenCacheNotificationArgs args)
		{
			if (this._tokenCache != null)
			{
				try
				{
					args.TokenCache.DeserializeMsalV3(this._tokenCache, false);
				}
				catch (Exception ex)
				{
					// A cache that is not in MSAL V3 format is retried as the older ADAL V3
					// format; if both attempts fail, the errors are only logged.
					ApplicationLog.WriteError(ex);
					try
					{
						args.TokenCache.DeserializeAdalV3(this._tokenCache);
					}
					catch (Exception ex2)
					{
						ApplicationLog.WriteError(ex2);
					}
				}
			}
		}

		private void TokenCacheAfterAccess(TokenCacheNotificationArgs args)
		{
			if (args.HasStateChanged)
			{
				this._tokenCache = args.TokenCache.SerializeMsalV3();
			}
		}
	}
}
