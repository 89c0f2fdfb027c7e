/*
 * Maps the active application's window title to a custom document using tab-separated rule lines
 * read from a local and a common rules file. GetDocument first returns a per-application cached
 * result, then tries the rules whose process name matches, in order, and returns the first one
 * that yields a non-empty group name. When the jump list retriever is enabled, it may supply a
 * recent file path for the document name. Rules load lazily into a shared array, and a watcher on
 * the local file clears that array so the next call rereads both files. Every access to that state
 * takes syncRoot.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
	[DocumentRetreiver(DocumentCacheOption = default(DocumentCacheOption), CallOrder = 11)]
	public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
	{
		private readonly object syncRoot = new object();
		private readonly string commonRulesDir;
		private readonly string localRulesDir;
		private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
		private readonly RecentFileCache recentFileCache;
		private CustomTitleFileWatcher fileWatcher;
		private string commonRulesFilePath;	// don't access directly, use CommonRulesFilePath
		private string localRulesFilePath;	// don't access directly, use LocalRulesFilePath
		/// <summary>
		/// Loaded rules, local file first and then common; null means they must be read again on
		/// next access.
		/// </summary>
		private RuleEntry[] rules;
		
		public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
		{
			this.commonRulesDir = commonRulesDir;
			this.localRulesDir = localRulesDir;
			this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
			recentFileCache = new RecentFileCache();
		}

		private string LocalRulesFilePath
		{
			get
			{
				// The field is assigned before RegisterFileWatcher runs because that method reads
				// this property again; the order stops it from recursing.
				if (localRulesFilePath == null)
				{
					localRulesFilePath = GetLocalRulesFilePath();
					RegisterFileWatcher();
				}

				return localRulesFilePath;
			}
		}
		private string CommonRulesFilePath => commonRulesFilePath ?? (commonRulesFilePath = GetCommonRulesFilePath());

		/// <summary>
		/// RuleEntry does not override equality, so Union compares references and keeps every line
		/// from both files.
		/// </summary>
		private RuleEntry[] Rules => rules ?? (rules = ReadRules(LocalRulesFilePath).Union(ReadRules(CommonRulesFilePath)).ToArray());

		public string GetCommonRulesFilePath()
		{
			return Path.Combine(commonRulesDir, CustomTitlePlugin.CustomTitleRulePath);
		}

		public string GetLocalRulesFilePath()
		{
			return Path.Combine(localRulesDir, CustomTitlePlugin.MyCustomTitleRulePath);
		}

		public DocumentInfo GetDocument(ApplicationInfo application)
		{
			lock (this.syncRoot)
			{
				if (Rules == null)
				{
					return null;
				}

				// A cached result for this application is returned before any rule is evaluated.
				var document = recentFileCache.GetOrClearFromCache(application);
				if (document != null)
				{
					return document;
				}

				foreach (var rule in Rules.Where(i => string.Equals(application.ProcessName, i.ProcessName, StringComparison.OrdinalIgnoreCase)))
				{
					string documentGroupName;
					string documentName;

					if (rule.TitleReplacement != null)
					{
						if (!GetDocumentName(application.WindowTitle, rule.TitlePattern, rule.TitleReplacement, out documentGroupName))
						{
							continue;
						}
					}
					else
					{
						// Without a replacement, the group name is the first capture group that is
						// non-empty after trimming. For example, "^(.*?) - (.*)$" on " - Foo"
						// skips the empty first group and gives "Foo". With no match or no groups
						// it stays "", and the rule is skipped below.
						var match = Regex.Match(application.WindowTitle, rule.TitlePattern);
						documentGroupName = "";
						if (match.Success && match.Groups.Count >= 2)
						{
							for (var i = 1; i < match.Groups.Count; i++)
							{
								documentGroupName = match.Groups[i].ToString().Trim();
								if (!string.IsNullOrEmpty(documentGroupName))
								{
									break;
								}
							}
						}
					}

					if (rule.DocumentPattern != null)
					{
						if (rule.DocumentReplacement != null)
						{
							if (!GetDocumentName(application.WindowTitle, rule.DocumentPattern, rule.DocumentReplacement, out documentName))
							{
								continue;
							}
						}
						else
						{
							var match = Regex.Match(application.WindowTitle, rule.DocumentPattern);
							documentName = "";
							if (match.Success && match.Groups.Count >= 2)
							{
								for (var i = 1; i < match.Groups.Count; i++)
								{
									documentName = match.Groups[i].ToString().Trim();
									if (!string.IsNullOrEmpty(documentName))
									{
										break;
									}
								}
							}
						}
					}
					else
					{
						// With no document pattern, the document name is the same as the group
						// name.
						documentName = documentGroupName;
					}

					// Only an empty group name moves on to the next rule; an empty document name
					// is still returned.
					if (!string.IsNullOrEmpty(documentGroupName))
					{
						string recentFilePath = null;

						if (jumpListRecentFileRetriever.IsEnabled)
						{
							var recentDocument = jumpListRecentFileRetriever.GetRecentFilePathDocument(documentGroupName, application.ProcessId.Value);
							recentFilePath = recentDocument.path;
							var success = recentDocument.success;

							document = new DocumentInfo
							{
								DocumentGroupName = documentGroupName,
								DocumentName = recentFilePath ?? documentName,
								DocumentType = "CustomDocument"
							};

							// A jump list result is cached only when the lookup succeeded and
							// either returned a path or the retry limit was exceeded; otherwise
							// the next call looks it up again.
							if (success && (recentFilePath != null || recentFileCache.CheckJumpListFileRetryExceeded(true)))
							{
								recentFileCache.Cache(application, document);
							}
						}
						else
						{
							document = new DocumentInfo
							{
								DocumentGroupName = documentGroupName,
								DocumentName = documentName,
								DocumentType = "CustomDocument"
							};
							recentFileCache.Cache(application, document);
						}

						return document;
					}
				}

				return null;
			}
		}

		/// <summary>
		/// The whole title is rewritten, so any text outside a match stays in the result. For
		/// example, "(.*) - Word" with "$1" turns "Report.docx - Word" into "Report.docx". The
		/// return value is false when nothing matched, and the caller then moves on to the next
		/// rule.
		/// </summary>
		private bool GetDocumentName(string windowTitle, string ruleRegex, string ruleReplacementFormat, out string resultDocument)
		{
			var replacementCount = 0;

			resultDocument = Regex.Replace(
				windowTitle,
				ruleRegex,
				m =>
				{
					replacementCount++;
					return m.Result(ruleReplacementFormat);
				});

			return replacementCount > 0;
		}

		public void Dispose()
		{
			lock (this.syncRoot)
			{
				DestroyFileWatcher();
			}
		}

		/// <summary>
		/// Any existing watcher is removed first so only one watcher stays subscribed. Failures are
		/// logged and do not stop rule lookup.
		/// </summary>
		private void RegisterFileWatcher()
		{
			try
			{
				DestroyFileWatcher();

				fileWatcher = new  CustomTitleFileWatcher(LocalRulesFilePath);
				fileWatcher.Changed += this.OnFileChanged;
				fileWatcher.Start();
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
			}
		}

		private void DestroyFileWatcher()
		{
			if (fileWatcher != null)
			{
				fileWatcher.Stop();
				fileWatcher.Changed -= this.OnFileChanged;
				fileWatcher = null;
			}
		}

		/// <summary>
		/// Only the local rules file is watched; clearing the array makes the next Rules access
		/// reread both files.
		/// </summary>
		private void OnFileChanged(object sender, EventArgs e)
		{
			lock (this.syncRoot)
			{
				rules = null;
			}
		}

		private static RuleEntry[] ReadRules(string filePath)
		{
			try
			{
				var fileContent = "";
				// A missing file leaves the content empty, which yields an empty rule array.
				IOHelper.PerformIOActionWithRetry(delegate
					{
						if (File.Exists(filePath))
						{
							fileContent = File.ReadAllText(filePath, Encoding.UTF8);
						}
					});

				// Lines starting with the comment prefix are dropped, and so are lines without a
				// tab after their first character. The columns used are 0 process name, 1 title
				// pattern, 4 title replacement, 6 document pattern and 7 document replacement.
				return fileContent
					.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
					.Where(i => !i.StartsWith(CustomTitlePlugin.RulesCommentLinesStartWith) && (i.IndexOfAny(new[] { '\t' }) > 0))
					.Select(i =>
					{
						var columns = i.Split('\t');
						return new RuleEntry
						{
							ProcessName = columns[0].Trim(),
							TitlePattern = columns[1].Trim(),
							TitleReplacement = GetRuleField(columns, 4),
							DocumentPattern = GetRuleField(columns, 6),
							DocumentReplacement = GetRuleField(columns, 7)
						};
					})
					.ToArray();
			}
			catch (Exception ex)
			{
				// A read or parse error gives no rules from this file instead of failing the
				// lookup.
				ApplicationLog.WriteError(ex);
				return new RuleEntry[0];
			}
		}
		
		/// <summary>
		/// Returns null when the column is absent or blank after trimming; callers treat null as
		/// "not set".
		/// </summary>
		internal static string GetRuleField(string[] columns, int index)
		{
			if (columns.Length <= index)
			{
				return null;
			}

			var field = columns[index]?.Trim();
			if (field != null && !string.IsNullOrEmpty(field))
			{
				return field;
			}

			return null;
		}

		private class RuleEntry
		{
			public string ProcessName { get; set; }
			public string TitlePattern { get; set; }
			public string DocumentPattern { get; set; }
			public string TitleReplacement { get; set; }
			public string DocumentReplacement { get; set; }
		}
	}
}
