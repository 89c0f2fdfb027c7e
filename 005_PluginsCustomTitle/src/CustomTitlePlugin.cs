/*
 * Sets up the custom title plugin when it is constructed. It moves an older rules file from the
 * app data directory to the local rules path that the retriever reports. It writes the default
 * localized rules text there if no file exists yet. It then links the "CustomTitle.Enabled"
 * setting to the jump list retriever, both now and whenever the settings change. Dispose ends the
 * settings subscription and disposes the retriever.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;

namespace Plugins.CustomTitle;

[Plugin]
public class CustomTitlePlugin : IDisposable
{
	public const string CustomTitleRulePath = "CustomTitleRules.txt";
	public const string MyCustomTitleRulePath = "MyCustomTitleRules.txt";
	public const string RulesCommentLinesStartWith = "#";

	private readonly CustomTitleRetreiver customTitleRetreiver;
	private readonly IDisposable settingsSubscription;
	private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;

	public CustomTitlePlugin( GlobalAppSettings appSettings, JumpListRecentFileRetriever jumpListRecentFileRetriever,
		CustomTitleRetreiver customTitleRetreiver )
	{
		this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
		var snapshot = appSettings.GetSnapshot();

		// The migration must run before the next call. That way a moved legacy file is already in
		// place and does not get replaced by the default text.
		EnsureCustomRulesFileExists( Path.Combine( snapshot.DataDir(), "LEGACY_RULES_FILE" ), customTitleRetreiver.GetLocalRulesFilePath() );
		WriteLocalRulesFileIfMissing( customTitleRetreiver.GetLocalRulesFilePath() );


		this.customTitleRetreiver = customTitleRetreiver;

		settingsSubscription = appSettings.SafeSubscribe( appSettingsSnapshot =>
			{
				UpdateSettings( appSettingsSnapshot );
			}
		);
		// The subscription only fires on later changes, so the current snapshot is applied right
		// away to set the initial state.
		UpdateSettings( snapshot );
	}

	private void UpdateSettings( IGlobalAppSettingsSnapshot globalAppSettings )
	{
		// A missing or null setting becomes false through GetValueOrDefault, so jump list
		// retrieval stays off unless it is turned on explicitly.
		var enabled = globalAppSettings.Get<bool?>( "CustomTitle.Enabled" );
		jumpListRecentFileRetriever.SetIsEnabled(
			enabled.GetValueOrDefault()
		);
	}

	private void EnsureCustomRulesFileExists( string oldRulesFile, string customRulesFile )
	{
		try
		{
			if ( !File.Exists( oldRulesFile ) )
			{
				return;
			}

			// A legacy file that still holds exactly the default text has no user edits worth
			// keeping, so it is deleted instead of moved.
			if ( File.ReadAllText( oldRulesFile ) == Resource.LocalizedText )
			{
				File.Delete( oldRulesFile );
				return;
			}

			if ( File.Exists( customRulesFile ) )
			{
				// A local file with edited content wins, and the legacy file is left untouched.
				if ( File.ReadAllText( customRulesFile ) != Resource.LocalizedText )
				{
					return;
				}

				// An unedited local file is removed because File.Move throws when the destination
				// already exists.
				File.Delete( customRulesFile );
			}
			else
			{
				EnsureDirectoryExists( customRulesFile );
			}

			File.Move( oldRulesFile, customRulesFile );
		}
		catch ( Exception e )
		{
			// Errors are logged and swallowed so plugin construction carries on.
			ApplicationLog.WriteError( e );
		}
	}

	private void WriteLocalRulesFileIfMissing( string customRulesFile )
	{
		try
		{
			if ( File.Exists( customRulesFile ) )
			{
				return;
			}

			EnsureDirectoryExists( customRulesFile );
			File.WriteAllText( customRulesFile, Resource.LocalizedText );
			ApplicationLog.WriteInfo( "Deleting local rules file: {0}", customRulesFile );
		}
		catch ( Exception e )
		{
			ApplicationLog.WriteError( e );
		}
	}

	private static void EnsureDirectoryExists( string filePath )
	{
		var directory = Path.GetDirectoryName( filePath );
		// GetDirectoryName returns null for a root path, and CreateDirectory builds every missing
		// level.
		if ( directory != null && !Directory.Exists( directory ) )
		{
			Directory.CreateDirectory( directory );
		}
	}

	public void Dispose()
	{
		settingsSubscription.Dispose();
		customTitleRetreiver.Dispose();
	}
}
