/*
 * Maps a window's process name and title to a document group and document name, using
 * tab-separated rules read from a local rules file and a common rules file. GetDocument takes the
 * lock, loads the rules lazily through the Rules property and first checks a recent-file cache. It
 * then tries each rule whose process name matches and returns the first result with a non-empty
 * group. The first read of the local path starts a file watcher, and its Changed event clears the
 * loaded rules so the next call rereads both files. When the jump list retriever is enabled, a
 * recent file path found for the group becomes the document name.
 */
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Plugins.CustomTitle
{
    [DocumentRetreiver(
        DocumentCacheOption = DocumentCacheOption.NonBrowser,
        CallOrder = 11)]
    public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
    {
        /// <summary>
        /// Guards the lazy rules, the watcher and the recent-file cache, which GetDocument, Dispose
        /// and the watcher callback all reach.
        /// </summary>
        private readonly object SyncRoot = new object();

        private readonly string CommonRulesDir;
        private readonly string LocalRulesDir;

        private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
        private readonly RecentFileCache recentFileCache;

        /// <summary>
        /// A null lazy field means "not computed yet"; LazyRules is set back to null whenever the
        /// watched file changes.
        /// </summary>
        private CustomTitleFileWatcher FileWatcher;
        private string LazyLocalRulesFilePath;
        private string LazyCommonRulesFilePath;
        private MatchRule[] LazyRules;

        /// <summary>
        /// The first read also starts the watcher. ResetWatcher reads this property again, but the
        /// field is already set by then, so there is no recursion.
        /// </summary>
        private string LocalRulesFilePath
        {
            get
            {
                if (LazyLocalRulesFilePath is null)
                {
                    LazyLocalRulesFilePath = GetLocalRulesFilePath();
                    ResetWatcher();
                }

                return LazyLocalRulesFilePath;
            }
        }

        /// <summary>
        /// Only the local file is watched, so edits to the common file are picked up only after the
        /// local file changes and the rules are cleared.
        /// </summary>
        private string CommonRulesFilePath
            => LazyCommonRulesFilePath ?? (LazyCommonRulesFilePath = GetCommonRulesFilePath());

        /// <summary>
        /// Local rules come first, so they are tried before common ones. MatchRule keeps default
        /// reference equality, so Union keeps every parsed rule. SafeGetRules returns an empty
        /// array on failure, so this is not null.
        /// </summary>
        private MatchRule[] Rules
        {
            get
            {
                return LazyRules ?? (LazyRules
                     = SafeGetRules(LocalRulesFilePath)
                        .Union(SafeGetRules(CommonRulesFilePath))
                        .ToArray());
            }
        }

        public string GetCommonRulesFilePath()
        {
            return System.IO.Path.Combine(CommonRulesDir, "CustomTitleRules.txt");
        }

        public string GetLocalRulesFilePath()
        {
            return System.IO.Path.Combine(LocalRulesDir, "patterns.txt");
        }

        /// <summary>
        /// Only stores settings here; no file is read and no watcher starts until the rules are
        /// first needed.
        /// </summary>
        public CustomTitleRetreiver(
              string commonRulesDir
            , string localRulesDir
            , JumpListRecentFileRetriever jumpListRecentFileRetriever)
        {
            CommonRulesDir = commonRulesDir;
            LocalRulesDir = localRulesDir;

            this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            recentFileCache = new RecentFileCache();
        }

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            lock (SyncRoot)
            {
                if (Rules != null)
                {
                    // A cache hit returns the earlier document before any rule or regex work.
                    DocumentInfo cachedValue = recentFileCache.GetOrClearFromCache(application);

                    if (cachedValue != null)
                    {
                        return cachedValue;
                    }

                    // Process names are compared case-insensitively, and rules are tried in array
                    // order.
                    foreach (MatchRule rule in Rules.Where(r => string.Equals(application.ProcessName, r.ProcessName, StringComparison.OrdinalIgnoreCase)))
                    {
                        string documentGroup = "";
                        string documentValue = "";

                        // With a replacement, a non-matching pattern skips the rule. Otherwise the
                        // group is the whole title with each match substituted: for title
                        // "Report.txt - Editor", pattern "(.*) - Editor" and replacement "$1", the
                        // group is "Report.txt".
                        if (rule.TitleReplacement != null)
                        {
                            if (!TitleMatcher(application.WindowTitle, rule.TitlePattern, rule.TitleReplacement, out string replacedResult))
                            {
                                continue;
                            }

                            documentGroup = replacedResult;
                        }
                        else
                        {
                            // Without a replacement, the first non-empty trimmed capture group
                            // wins. A failed match, or a pattern with no groups, leaves the group
                            // empty, and the rule is then dropped by the empty-group check further
                            // down.
                            Match documentMatch = Regex.Match(application.WindowTitle, rule.TitlePattern);
                            if (documentMatch.Success)
                            {
                                if (documentMatch.Groups.Count >= 2)
                                {
                                    for (int i = 1; i < documentMatch.Groups.Count; i++)
                                    {
                                        documentGroup = documentMatch.Groups[i].ToString().Trim();

                                        if (!string.IsNullOrEmpty(documentGroup))
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        // With no group pattern, the document name repeats the group.
                        if (rule.GroupPattern is null)
                        {
                            documentValue = documentGroup;
                        }
                        else
                        {
                            // This pattern also runs against the window title, not the group. A
                            // non-matching group replacement skips the whole rule, whereas a plain
                            // group pattern that fails just leaves the name empty.
                            if (rule.GroupReplacement != null)
                            {
                                if (!TitleMatcher(application.WindowTitle, rule.GroupPattern, rule.GroupReplacement, out string replacedResult))
                                {
                                    continue;
                                }

                                documentValue = replacedResult;
                            }
                            else
                            {
                                Match documentMatch = Regex.Match(application.WindowTitle, rule.GroupPattern);
                                if (documentMatch.Success)
                                {
                                    if (documentMatch.Groups.Count >= 2)
                                    {
                                        for (int i = 1; i < documentMatch.Groups.Count; i++)
                                        {
                                            documentValue = documentMatch.Groups[i].ToString().Trim();

                                            if (!string.IsNullOrEmpty(documentValue))
                                            {
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // An empty group moves on to the next rule.
                        if (!string.IsNullOrEmpty(documentGroup))
                        {
                            // application.ProcessId must have a value here, since .Value is read
                            // directly.
                            if (jumpListRecentFileRetriever.IsEnabled)
                            {
                                (string jumpListFilePath, bool canCache) = jumpListRecentFileRetriever.GetRecentFilePathDocument(documentGroup, application.ProcessId.Value);

                                // A jump list path, when found, replaces the name the rule
                                // produced.
                                DocumentInfo document = new DocumentInfo
                                {
                                    DocumentGroupName = documentGroup,
                                    DocumentName = jumpListFilePath ?? documentValue,
                                    DocumentType = DocumentTypeNames.TextDocument
                                };

                                // A found path is cached at once. A missing path is cached only
                                // when CheckJumpListFileRetryExceeded, which also bumps its
                                // counter, returns true; until then each call goes back through
                                // the rules and the jump list.
                                if (canCache)
                                {
                                    if (jumpListFilePath != null
                                        || recentFileCache.CheckJumpListFileRetryExceeded(incrementCounter: true))
                                    {
                                        recentFileCache.Cache(application, document);
                                    }
                                }

                                return document;
                            }
                            else
                            {
                                DocumentInfo document = new DocumentInfo
                                {
                                    DocumentGroupName = documentGroup,
                                    DocumentName = documentValue,
                                    DocumentType = DocumentTypeNames.TextDocument
                                };

                                // Without the jump list every rule result is cached.
                                recentFileCache.Cache(application, document);

                                return document;
                            }
                        }
                    }
                }

                // Reached when no rule for the process yields a non-empty group.
                return null;
            }
        }

        // <returns>отдает true, если матчинг удачный</returns>
        private bool TitleMatcher(string subjectText, string regexPattern, string substitutionPattern, out string replacedResult)
        {
            // Regex.Replace returns the input unchanged when nothing matches, so counting
            // evaluator calls is how a match is detected. match.Result expands $1 or ${name}
            // against each match.
            int count = 0;

            replacedResult = (
                Regex.Replace(subjectText, regexPattern, (match) =>
            {
                count++;
                return match.Result(substitutionPattern);
            }));

            return count > 0;
        }

        public void Dispose()
        {
            // Taken under the lock so disposal cannot interleave with ResetWatcher or the Changed
            // handler.
            lock (SyncRoot)
                DisposeWatcher();
        }

        /// <summary>
        /// Disposing first keeps at most one watcher subscribed. Any failure is logged, and lookups
        /// keep working without live reloading.
        /// </summary>
        private void ResetWatcher()
        {
            try
            {
                DisposeWatcher();

                FileWatcher = new CustomTitleFileWatcher(LocalRulesFilePath);
                FileWatcher.Start();
                FileWatcher.Changed += FileWatcher_Changed;
            }
            catch (Exception exception)
            {
                ApplicationLog.WriteError(exception);
            }
        }

        /// <summary>
        /// Unsubscribing before Stop keeps a stopped watcher from clearing rules. Setting the field
        /// to null makes a repeated call do nothing.
        /// </summary>
        private void DisposeWatcher()
        {
            if (FileWatcher != null)
            {
                FileWatcher.Changed -= FileWatcher_Changed;

                FileWatcher.Stop();
                FileWatcher = null;
            }
        }

        /// <summary>
        /// The watcher is kept; only the rules are dropped, so the next GetDocument rereads both
        /// files under the same lock.
        /// </summary>
        private void FileWatcher_Changed(object sender, EventArgs e)
        {
            lock (SyncRoot)
                LazyRules = null;
        }

        /// <summary>
        /// Each line holds tab-separated fields: 0 is the process, 1 the title pattern, 2 the group
        /// pattern, 4 the title replacement and 7 the group replacement. Fields 3, 5 and 6 are not
        /// read. Lines starting with "#" are skipped, and so are lines whose first tab is at
        /// position 0 or that have no tab. For example, "notepad\t(.*) - Notepad" gives a rule with
        /// only the process and title pattern set. A missing file gives no rules. Patterns are not
        /// compiled here, so an invalid one only surfaces when GetDocument runs it.
        /// </summary>
        private static MatchRule[] SafeGetRules(string filePath)
        {
            try
            {
                string textRules = "";

                IOHelper.PerformIOActionWithRetry(() =>
                {
                    if (System.IO.File.Exists(filePath))
                    {
                        textRules = System.IO.File.ReadAllText(filePath, Encoding.UTF8);
                    }
                });

                // Both "\r\n" and "\n" are split on and empty lines are removed. The "#" test is
                // made before trimming, so an indented "#" line is still parsed as a rule.
                return (textRules.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                              .Where(s => !s.StartsWith("#") && s.IndexOfAny(new[] { '\t' }) > 0)
                              .Select(s =>
                              {
                                  var splitted = s.Split('\t');
                                  return new MatchRule
                                  {
                                      ProcessName = splitted[0].Trim(),
                                      TitlePattern = splitted[1].Trim(),
                                      GroupPattern = GetRuleField(splitted, 2),
                                      TitleReplacement = GetRuleField(splitted, 4),
                                      GroupReplacement = GetRuleField(splitted, 7),
                                  };
                              })
                              .ToArray());
            }
            catch (Exception exception)
            {
                // Any read or parse error disables only this file's rules instead of failing the
                // lookup.
                ApplicationLog.WriteError(exception);

                return new MatchRule[0];
            }
        }

        /// <summary>
        /// Returns null when the line has too few fields or the field is blank after trimming; for
        /// example, with 3 fields, position 4 gives null.
        /// </summary>
        internal static string GetRuleField(string[] splittedArray, int position)
            => splittedArray.Length <= position
                ? null
                : splittedArray[position] is string candidate
                    ? candidate.Trim() is string trimmed && !string.IsNullOrEmpty(trimmed)
                        ? trimmed
                        : null
                    : null;

        /// <summary>
        /// A null optional field means "absent", and GetDocument chooses its branch on that null.
        /// </summary>
        private class MatchRule
        {
            public string ProcessName { get; set; }
            public string TitlePattern { get; set; }
            public string GroupPattern { get; set; }
            public string TitleReplacement { get; set; }
            public string GroupReplacement { get; set; }
        }
    }
}
