/*
 * Reads Office 365 calendars, their items and the calendar time zone setting through the data
 * access API. Before every call it makes sure the shared credentials hold a token valid for at
 * least ten more minutes. If a refresh happens and a timeline was passed in, the new token state
 * is copied onto that timeline and saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365CalendarService
{
	private readonly Office365Authentication _authentication;
	/// <summary>
	/// Shared credentials that every data call reads its access token from, after any refresh has
	/// been applied.
	/// </summary>
	private readonly Office365Credentials _globCredentials;
	private readonly TimelinesMessageClient _timelinesMessageClient;
	private readonly DataAccessApi _dataAccessApi;

	public Office365CalendarService(Office365Credentials globCredentials, Office365Authentication authentication, TimelinesMessageClient timelinesMessageClient, DataAccessApi dataAccessApi)
	{
		_globCredentials = globCredentials;
		_authentication = authentication;
		_dataAccessApi = dataAccessApi;
		_timelinesMessageClient = timelinesMessageClient;
	}

	public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(DateTime from, DateTime to, ExchangeCalendarTimeline timeline = null)
	{
		await EnsureAccessTokenAsync(timeline).ConfigureAwait(false);
		var calendars = await _dataAccessApi.GetCalendars(_globCredentials.AccessToken).ConfigureAwait(false);

		// With no timeline this is null, so only default calendars are used.
		var selectedIds = timeline?.SelectedCalendars;

		async IAsyncEnumerable<CalendarItem> LoadCalendarItems(string calendarId, DateTime start, DateTime end)
		{
			await foreach (var item in _dataAccessApi.GetCalendarItemsForCalendar(_globCredentials.AccessToken, calendarId, start, end).ConfigureAwait(false))
			{
				yield return item;
			}
		}

		// A null or empty selection falls back to calendars flagged IsDefault. For example,
		// selected ids {"a","x"} against calendars a and b yield only a, because ids with no
		// matching calendar are skipped.
		IReadOnlyList<Office365CalendarData> selectedCalendars = !EnumerableHelper.IsNullOrEmpty(selectedIds)
			? calendars.Where(c => selectedIds.Contains(c.Id)).ToList()
			: calendars.Where(c => c.IsDefault).ToList();

		foreach (var calendar in selectedCalendars)
		{
			// All items of one calendar are buffered before that calendar is yielded, so callers
			// receive calendars one at a time with complete item arrays.
			var calendarItems = await LoadCalendarItems(calendar.Id, from, to).ToArrayAsync();
			yield return new CalendarWithItems(calendar, calendarItems);
		}
	}

	public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline timeline = null)
	{
		await EnsureAccessTokenAsync(timeline).ConfigureAwait(false);
		return await _dataAccessApi.GetCalendars(_globCredentials.AccessToken).ConfigureAwait(false);
	}

	public Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
	{
		async Task<Office365CalendarViewModelItem[]> LoadAsync()
		{
			// No timeline is passed, so a token refreshed here is not saved to any timeline.
			var calendarData = await GetCalendars().ConfigureAwait(false);
			return calendarData.Select(c => new Office365CalendarViewModelItem
			{
				Id = c.Id,
				Name = c.Name,
				IsChecked = false,
				CalendarColor = ClientColorHelper.FromArgb(string.IsNullOrEmpty(c.Color)
					? Office365DefaultCalendarColor.Get()
					: c.Color.ToArgb())
			}).ToArray();
		}

		return LoadAsync();
	}

	public Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline timeline = null)
	{
		async Task<Office365TimeZone> LoadAsync()
		{
			await EnsureAccessTokenAsync(timeline).ConfigureAwait(false);
			return await _dataAccessApi.GetCalendarTimeZoneSetting(_globCredentials.AccessToken).ConfigureAwait(false);
		}

		return LoadAsync();
	}

	private async Task EnsureAccessTokenAsync(ExchangeCalendarTimeline timeline, CancellationToken cancellationToken = default)
	{
		// Refreshes when expiry is under ten minutes away. For example, a token valid until 12:05
		// checked at 11:58 is refreshed. The timeline is written only when a refresh ran.
		if (_globCredentials.ValidUntilUtc < DateTime.UtcNow.Add(TimeSpan.FromMinutes(10)))
		{
			if (_globCredentials.SerializedTokenCache != null)
			{
				await _authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);
			}
			else
			{
				await _authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
			}

			if (timeline != null)
			{
				UpdateTimeline(timeline);
			}
		}
	}

	private void UpdateTimeline(ExchangeCalendarTimeline timeline)
	{
		timeline.AccessToken = _globCredentials.AccessToken;
		timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_globCredentials.ValidUntilUtc);
		// Each token cache element is cast to int for storage on the timeline.
		timeline.SerializedTokenCache = _globCredentials.SerializedTokenCache.Select(x => (int) x).ToArray();
		timeline.SerializedTokenCacheFormat = _globCredentials.SerializedTokenCacheFormat;
		// Blocks until the save completes, then copies the returned timestamp back onto the
		// timeline.
		var savedTimeline = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
		timeline.Timestamp = savedTimeline.Timestamp;
	}
}
