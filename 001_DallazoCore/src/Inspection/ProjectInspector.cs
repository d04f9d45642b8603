/*
 * Inspects a project folder and reports its languages, runtimes, frameworks and dependency counts,
 * plus a suggested launch command, web-server profile, backend services, nested sub-projects and
 * top-level folder names. InspectAsync validates and normalizes the path, then runs InspectCore on
 * a thread-pool task. InspectCore runs InspectDirectory on the root, then ScanNestedProjects,
 * which runs InspectDirectory again for each candidate subfolder, and then the Suggest methods,
 * which read only the first entry of the root detection list. InspectDirectory runs a fixed
 * sequence of per-language detectors that append to one shared list. That order matters: a later
 * detector can react to an earlier result, and whichever entry ends up first drives the
 * suggestions. Apart from its logger the class keeps no instance state, so separate calls don't
 * share results.
 */
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Microsoft.Extensions.Logging;
using System.Text;
using System.Text.Json;

namespace Dallazo.Core.Inspection
{
    /// <summary>
    /// Reads a project's directory and figures out which language/runtime/version
    /// it needs. Detection runs synchronously inside <see cref="Task.Run"/>. Every
    /// individual detector swallows its own exceptions and continues, so one
    /// corrupt manifest never breaks the inspection.
    /// </summary>
    public sealed class ProjectInspector : IProjectInspector
    {
        /// <summary>
        /// Caps how many top-level file paths ListTopLevelFiles collects. The extension-based
        /// checks read only this list, so in a very large folder a matching file enumerated after
        /// the cap is not seen by HasFileWithExtension.
        /// </summary>
        private const int MaxFilesScanned = 2000;
        /// <summary>
        /// Upper bound on NestedProject entries, counting entries found inside container folders as
        /// well as direct children. Each candidate costs a full InspectDirectory pass, so this also
        /// bounds the work.
        /// </summary>
        private const int MaxNestedProjects = 12;
        private readonly ILogger<ProjectInspector> _logger;

        public ProjectInspector(ILogger<ProjectInspector> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Blank or missing directories return an already-completed empty detection without
        /// touching the thread pool. The token is handed to Task.Run, so a token that is already
        /// cancelled when the work is queued cancels the task before InspectCore starts.
        /// </summary>
        public Task<ProjectStackDetection> InspectAsync(string directory, CancellationToken cancellationToken = default)
        {
            // Null, empty and whitespace-only input all short-circuit to
            // ProjectStackDetection.Empty instead of throwing.
            if (string.IsNullOrWhiteSpace(directory))
            {
                _logger.LogDebug("Inspector skipped: directory is empty.");
                return Task.FromResult(ProjectStackDetection.Empty);
            }

            string normalized = NormalizeDirectoryPath(directory);
            if (!Directory.Exists(normalized))
            {
                _logger.LogWarning(
                    "Inspector cannot find directory '{Directory}' (normalized to '{Normalized}'). Detection will return empty — check the project's directory setting.",
                    directory, normalized);
                return Task.FromResult(ProjectStackDetection.Empty);
            }

            // Everything from here on is blocking file I/O, so it is moved off the caller's
            // thread. The detectors receive the normalized path, not the raw argument.
            return Task.Run(() =>
            {
                return InspectCore(normalized, cancellationToken);
            }, cancellationToken);
        }

        /// <summary>
        /// Trims common path-string noise so a user who pasted a path from the
        /// terminal (with surrounding quotes, a trailing slash, or a
        /// <c>file://</c> prefix) doesn't end up with a "project directory does
        /// not exist" forever. Keeps the original string when it can't tell —
        /// <see cref="Directory.Exists"/> will decide what's real after the
        /// trim.
        /// </summary>
        private static string NormalizeDirectoryPath(string directory)
        {
            // Outer whitespace is trimmed first so that a quoted path with stray spaces around the
            // quotes still passes the quote check below.
            string dir = directory.Trim();

            // Quoted paths (terminal drag-and-drop, plus some importers).
            if (dir.Length >= 2 &&
                (dir[0] == '"' || dir[0] == '\'') &&
                dir[^1] == dir[0])
            {
                // Example: the input  '/home/u/app'  with surrounding spaces trims to
                // '/home/u/app', loses the matching single quotes, and is trimmed again inside.
                // Mismatched quotes, such as a double quote at one end and a single quote at the
                // other, are left alone.
                dir = dir.Substring(1, dir.Length - 2).Trim();
            }

            // file:// URI → local path. Cheap check first so we don't
            // try Uri-parsing every path.
            if (dir.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    dir = new Uri(dir).LocalPath;
                }
                catch
                {
                    // Leave it; caller's Exists check will produce the
                    // "doesn't exist" answer.
                }
            }

            // Tilde expansion (only the leading "~" or "~/"). On Unix
            // shells this is what terminals normally do, but stored
            // values sometimes kept the literal tilde ('~/Projects/x').
            if (dir == "~" || dir.StartsWith("~/", StringComparison.Ordinal) ||
                dir.StartsWith("~\\", StringComparison.Ordinal))
            {
                // An unset HOME falls back to the user-profile folder. If both are empty, the
                // tilde stays in place and the existence check in InspectAsync reports the folder
                // as missing.
                string home = Environment.GetEnvironmentVariable("HOME")
                              ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!string.IsNullOrEmpty(home))
                {
                    // Substring(2) drops the tilde and the separator after it: '~/Projects/x'
                    // becomes Path.Combine(home, "Projects/x"), and a bare '~' becomes home
                    // itself. Forms like '~name' fail the test above and pass through untouched.
                    dir = dir.Length == 1
                        ? home
                        : Path.Combine(home, dir.Substring(2));
                }
            }

            return dir;
        }

        /// <summary>
        /// The root detection list is built first because the launch command, the web-server
        /// profile and the dependency suggestions all read its first entry. The nested scan must
        /// run before the top-level folder scan, because its count decides whether that scan
        /// happens at all.
        /// </summary>
        private ProjectStackDetection InspectCore(string directory, CancellationToken ct)
        {
            var techs = InspectDirectory(directory, ct);
            var nested = ScanNestedProjects(directory, ct);
            // The command can be null (no detections, or a kind without a case) or an empty string
            // (a PHP project that serves itself through its own entry script).
            string? cmd = SuggestLaunchCommand(directory, techs);
            var ws = SuggestWebServer(directory, techs);
            var deps = SuggestDependencies(techs);
            // Only scan top-level folders when there are no nested projects (monorepo heuristic);
            // otherwise the nested-projects UI already shows the sub-folders with their own detections.
            var topLevel = nested.Count == 0
                ? ScanTopLevelFolders(directory, ct)
                : Array.Empty<string>();
            // At most one of nested and topLevel is non-empty. When nested projects exist,
            // topLevel is an empty array rather than null.
            return new ProjectStackDetection(techs, cmd, nested, ws, deps, topLevel);
        }

        /// <summary>
        /// Limits the names ScanTopLevelFolders returns. The limit is applied during enumeration,
        /// before sorting, so in a larger tree the folders that are kept depend on the file
        /// system's enumeration order.
        /// </summary>
        private const int MaxTopLevelFolders = 40;

        /// <summary>
        /// Lists top-level subdirectories that look like user-owned source (skips the
        /// same noisy dirs as the nested-project scan, plus hidden folders). Used by
        /// the UI to show users what lives at the top of their project.
        /// </summary>
        private IReadOnlyList<string> ScanTopLevelFolders(string rootDir, CancellationToken ct)
        {
            var folders = new List<string>();
            try
            {
                // Only direct children are listed, and only their names are collected, not full
                // paths.
                foreach (var sub in Directory.EnumerateDirectories(rootDir))
                {
                    ct.ThrowIfCancellationRequested();
                    string name = Path.GetFileName(sub);
                    if (string.IsNullOrEmpty(name)) continue;
                    if (name.StartsWith('.')) continue;       // .git, .idea, .env, .github, .nuxt
                    // SkipDirectories compares case-insensitively, so 'Node_Modules' or 'BIN' is
                    // dropped as well.
                    if (SkipDirectories.Contains(name)) continue;

                    folders.Add(name);
                    if (folders.Count >= MaxTopLevelFolders) break;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Top-level folder scan in {Dir} failed", rootDir);
                return Array.Empty<string>();
            }
            // Ordinal case-insensitive sorting puts 'api', 'App' and 'docs' in that order whatever
            // the enumeration order was.
            folders.Sort(StringComparer.OrdinalIgnoreCase);
            return folders;
        }

        /// <summary>
        /// Derives the backend-service dependencies a detected stack typically needs,
        /// from the framework already recognised — nothing extra is read from disk.
        /// PHP-first for now (the rest of the tool's strongest stack); other ecosystems
        /// can grow this by adding a case to the switch.
        /// </summary>
        private static IReadOnlyList<ProjectDependency>? SuggestDependencies(IReadOnlyList<DetectedTechnology> techs)
        {
            // Only a PHP entry at the head of the list counts; a PHP detection further down
            // contributes nothing. PromotePhpFrameworkIfPresent has already moved a PHP entry that
            // has a framework to the front, which lets a mixed Node/PHP folder still reach the
            // switch.
            if (techs.Count == 0 || techs[0].Kind != TechnologyKind.Php) return null;

            // Null, not an empty array, means no suggestion. Framework-less PHP and any framework
            // without a case here both return null.
            return techs[0].Framework switch
            {
                "WordPress" or "Drupal" => new[] { ProjectDependency.MySql("MySQL", required: true) },
                // Magento 2 always runs on MySQL; caching/search are commonly Redis/Elasticsearch, optional for a local dev box.
                "Magento" => new[]
                {
                    ProjectDependency.MySql("MySQL", required: true),
                    ProjectDependency.Redis("Redis (cache)", required: false),
                    ProjectDependency.Elasticsearch("Elasticsearch", required: false)
                },
                _ => null
            };
        }

        /// <summary>
        /// Produces a complete web-server profile from a detected framework — which
        /// serve strategy to run and which subdirectory is the web root. PHP-first,
        /// since the rest of the app's web-server machinery is PHP/MySQL; other
        /// ecosystems can grow this by adding a case to the switch.
        /// </summary>
        private static WebServerProfile? SuggestWebServer(string directory, IReadOnlyList<DetectedTechnology> techs)
        {
            // The same head-of-list PHP gate as SuggestDependencies: any other first entry gets no
            // web-server profile at all.
            if (techs.Count == 0 || techs[0].Kind != TechnologyKind.Php) return null;

            string? fw = techs[0].Framework;

            // CMS-style trees with a root bootstrap — serving "." makes the one
            // canonical entry (and its .htaccess routing) dispatch every route.
            if (fw is "WordPress" or "Magento")
                return WebServerProfile.ApacheStandalone();

            // Frameworks that keep their entry point in a subfolder map to that folder's name, and
            // the Drupal case probes the disk to choose between 'web' and 'public'. Example: a
            // Laravel tree without a public folder has webRoot cleared by the check below, so
            // PhpBuiltIn receives a null document root.
            string? webRoot = fw switch
            {
                "Laravel" or "Symfony" => "public",
                // Drupal 10 uses "web" as the document root; older sites use "public".
                "Drupal" => Directory.Exists(Path.Combine(directory, "web")) ? "web" : "public",
                _ => null
            };

            // Only suggest a web root when the directory actually exists — suggesting a
            // root that isn't there would send PHP's built-in server to a nonexistent path.
            if (webRoot is not null && !Directory.Exists(Path.Combine(directory, webRoot)))
                webRoot = null;

            // Every other PHP head reaches this line, including one with no recognised framework,
            // and gets a built-in-server profile.
            return WebServerProfile.PhpBuiltIn(documentRoot: webRoot);
        }

        private IReadOnlyList<DetectedTechnology> InspectDirectory(string directory, CancellationToken ct)
        {
            var techs = new List<DetectedTechnology>();
            // The top-level file list is read once and shared by the detectors for their extension
            // checks. Detectors that look for a named manifest call File.Exists directly, so the
            // file cap doesn't affect them.
            var files = ListTopLevelFiles(directory);

            // The detector order fixes the order of the returned list, and the first entry drives
            // the three suggestions. For example, a folder with both package.json and
            // requirements.txt lists Node.js first, and its launch command wins. C++ must run
            // before C, because DetectC looks for an existing C++ entry.
            TryDetect(() => DetectNodeJs(directory, files, techs), ct);
            TryDetect(() => DetectPython(directory, files, techs), ct);
            TryDetect(() => DetectDotNet(directory, files, techs), ct);
            TryDetect(() => DetectJavaMaven(directory, files, techs), ct);
            TryDetect(() => DetectJavaGradle(directory, files, techs), ct);
            TryDetect(() => DetectGo(directory, files, techs), ct);
            TryDetect(() => DetectRust(directory, files, techs), ct);
            TryDetect(() => DetectPhp(directory, files, techs), ct);
            TryDetect(() => DetectRuby(directory, files, techs), ct);
            TryDetect(() => DetectSwift(directory, files, techs), ct);
            TryDetect(() => DetectDart(directory, files, techs), ct);
            TryDetect(() => DetectScala(directory, files, techs), ct);
            TryDetect(() => DetectElixir(directory, files, techs), ct);
            TryDetect(() => DetectHaskell(directory, files, techs), ct);
            TryDetect(() => DetectCpp(directory, files, techs), ct);
            TryDetect(() => DetectC(directory, files, techs), ct);
            TryDetect(() => DetectShell(directory, files, techs), ct);
            TryDetect(() => DetectPowerShell(directory, files, techs), ct);
            TryDetect(() => DetectLua(directory, files, techs), ct);

            // Runs after every detector so that a PHP entry with a framework can move ahead of
            // earlier entries, such as Node.js, that were appended before it.
            PromotePhpFrameworkIfPresent(techs);

            // Assign category to each framework that was detected
            for (int i = 0; i < techs.Count; i++)
            {
                // Entries whose category is already set keep it, as the Dart detector does for
                // Flutter. Only entries that are still Unknown and have a non-empty framework are
                // filled in from the lookup.
                if (techs[i].Category == FrameworkCategory.Unknown && techs[i].Framework is { Length: > 0 } fw)
                {
                    // The with expression makes a changed copy, which replaces the list slot; the
                    // other fields carry over unchanged.
                    techs[i] = techs[i] with { Category = CategorizeFramework(fw) };
                }
            }

            return techs;
        }

        /// <summary>
        /// Categorizes a detected framework into Web, Desktop, Mobile, Game, or Unknown.
        /// </summary>
        private static FrameworkCategory CategorizeFramework(string framework)
        {
            // This is an exact, case-sensitive match against the strings the detectors emit. A new
            // framework name added to a detector stays Unknown until it is listed here too. Names
            // absent from these lists, such as ASP.NET Core, Blazor and CMake, fall to Unknown.
            return framework switch
            {
                // Desktop frameworks
                "Electron" or "Avalonia" or "wxPython" or "Tauri" or "NW.js" or "Wails" or "Slint"
                    or "Neutralino" or "WinUI 3" or "Uno Platform" or "WPF" or "GTK" or "Windows Forms"
                    or ".NET MAUI" or "wxWidgets" or "Qt" or "PyQt" or "Fyne" or "egui" or "iced" or "Kivy"
                    or "PySide" or "JavaFX" or "Compose Desktop" => FrameworkCategory.Desktop,

                // Game frameworks
                "Bevy" => FrameworkCategory.Game,

                // Mobile frameworks
                "Android" => FrameworkCategory.Mobile,

                // Web frameworks
                "Next.js" or "Nuxt" or "SvelteKit" or "Remix" or "Astro" or "NestJS" or "Express"
                    or "Fastify" or "Koa" or "Hono" or "Hapi" or "Angular" or "Vue" or "Svelte"
                    or "SolidJS" or "React" or "Vite" or "Django" or "Flask" or "FastAPI" or "Tornado"
                    or "Pyramid" or "Streamlit" or "Spring Boot" or "Quarkus" or "Micronaut" or "Gin"
                    or "Echo" or "Fiber" or "Beego" or "Actix-web" or "Axum" or "Rocket" or "Warp"
                    or "Magento" or "Symfony" or "Laravel" or "Drupal" or "CodeIgniter" or "Yii"
                    or "CakePHP" or "Slim" or "Statamic" or "Grav" or "WordPress" or "Rails"
                    or "Sinatra" or "Hanami" or "Akka" or "Play" or "Phoenix" => FrameworkCategory.Web,

                _ => FrameworkCategory.Unknown
            };
        }

        /// <summary>
        /// Moves the first PHP technology with a recognised framework to the front
        /// of the list, so the framework-specific suggestions (launch command, web
        /// server, backend dependencies) are based on it.
        /// </summary>
        private static void PromotePhpFrameworkIfPresent(List<DetectedTechnology> techs)
        {
            // With zero or one entry there is nothing to reorder.
            if (techs.Count < 2) return;
            int firstPhp = -1;
            for (int i = 0; i < techs.Count; i++)
            {
                if (techs[i].Kind == TechnologyKind.Php && !string.IsNullOrEmpty(techs[i].Framework))
                {
                    firstPhp = i;
                    break;
                }
            }
            // An index of 0 means the entry is already first, and -1 means no PHP entry had a
            // framework; both leave the list untouched. Example: [Node.js, Python, PHP(Laravel)]
            // becomes [PHP(Laravel), Node.js, Python], and the other entries keep their relative
            // order.
            if (firstPhp > 0)
            {
                var promoted = techs[firstPhp];
                techs.RemoveAt(firstPhp);
                techs.Insert(0, promoted);
            }
        }

        /// <summary>
        /// The cancellation check sits outside the try, so OperationCanceledException reaches the
        /// caller. An exception thrown by the detector body is logged at debug level and discarded,
        /// and the entries that earlier detectors added stay in the list.
        /// </summary>
        private void TryDetect(Action body, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            try { body(); }
            catch (Exception ex) { _logger.LogDebug(ex, "Detector threw during project inspection"); }
        }

        // --- per-language detectors -------------------------------------

        private static void DetectNodeJs(string dir, IReadOnlyList<string> files, List<DetectedTechnology> techs)
        {
            // Only a package.json in the folder itself triggers Node.js detection; loose .js files
            // don't.
            string pkg = Path.Combine(dir, "package.json");
            if (!File.Exists(pkg)) return;

            string? version = null;
            string? framework = null;
            int? deps = null;
            try
            {
                string json = File.ReadAllText(pkg);
                // JsonOptions tolerates comments and trailing commas, which hand-edited manifests
                // sometimes contain.
                using var doc = JsonDocument.Parse(json, JsonOptions);
                var root = doc.RootElement;

                // engines.node is taken verbatim as the version, for example '>=18'. A non-string
                // value makes GetString throw, which lands in the catch below and abandons the
                // rest of the parse.
                if (root.TryGetProperty("engines", out var engines) && engines.TryGetProperty("node", out var node))
                    version = node.GetString();

                int count = 0;
                count += CountObjectProperties(root, "dependencies");
                count += CountObjectProperties(root, "devDependencies");
                // The two dependency groups are summed, and a total of zero is reported as null
                // rather than 0.
                deps = count > 0 ? count : null;

                framework = DetectNodeFramework(root);
            }
            catch { /* unparseable package.json — best-effort */ }

            // The entry is added even when parsing failed partway, with whatever fields were read
            // before the failure, because the manifest's presence alone identifies the stack.
            techs.Add(new DetectedTechnology(TechnologyKind.NodeJs, "Node.js", version, framework, deps));
        }

        private static string? DetectNodeFramework(JsonElement root)
        {
            // Keys from both groups are merged case-insensitively, so a package listed in both
            // counts once here, unlike the plain sum in DetectNodeJs.
            var deps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddObjectKeys(root, "dependencies", deps);
            AddObjectKeys(root, "devDependencies", deps);
            if (deps.Count == 0) return null;

            // Order in this list matters: more specific frameworks come first.
            // The Vue / Svelte / React / Vite entries below only fire when no
            // more specific framework matched.
            (string Pkg, string Fw)[] candidates =
            {
                ("electron", "Electron"),
                ("@tauri-apps/cli", "Tauri"), ("@tauri-apps/api", "Tauri"),
                ("nw", "NW.js"), ("nwjs", "NW.js"), ("nw-builder", "NW.js"),
                ("@neutralinojs/neu", "Neutralino"), ("neutralinojs", "Neutralino"),
                ("next", "Next.js"),
                ("nuxt", "Nuxt"), ("nuxt3", "Nuxt"),
                ("@sveltejs/kit", "SvelteKit"),
                ("@remix-run/node", "Remix"), ("@remix-run/react", "Remix"),
                ("astro", "Astro"),
                ("@nestjs/core", "NestJS"),
                ("express", "Express"),
                ("fastify", "Fastify"),
                ("koa", "Koa"),
                ("hono", "Hono"),
                ("@hapi/hapi", "Hapi"), ("hapi", "Hapi"),
                ("@angular/core", "Angular"),
                ("vue", "Vue"),
                ("svelte", "Svelte"),
                ("solid-js", "SolidJS"),
                ("react", "React"),
                ("vite", "Vite"),
            };
            // The first match in candidate order wins, not the first in package.json. A project
            // depending on both react and next reports Next.js, and an Electron app that uses
            // react reports Electron.
            foreach (var (pkg, fw) in candidates)
            {
                if (deps.Contains(pkg)) return fw;
            }
            return null;
        }

        private static void DetectPython(string dir, IReadOnlyList<string> files, List<DetectedTechnology> techs)
        {
            bool hasPyProject = File.Exists(Path.Combine(dir, "pyproject.toml"));
            bool hasSetupPy = File.Exists(Path.Combine(dir, "setup.py"));
            bool hasRequirements = File.Exists(Path.Combine(dir, "requirements.txt"));
            bool hasPipfile = File.Exists(Path.Combine(dir, "Pipfile"));
            bool hasPoetryLock = File.Exists(Path.Combine(dir, "poetry.lock"));
            // A single top-level .py file is enough to report Python with no manifest. In that
            // case the version, count and framework all come back null unless manage.py exists.
            bool hasAnyPy = HasFileWithExtension(files, ".py");
            if (!(hasPyProject || hasSetupPy || hasRequirements || hasPipfile || hasPoetryLock || hasAnyPy)) return;

            string? version = null;
            int? deps = null;

            try
            {
                string pyproject = Path.Combine(dir, "pyproject.toml");
                if (File.Exists(pyproject))
                {
                    // Pull `requires-python = ">=3.x"` out via simple line scan.
                    foreach (string line in File.ReadLines(pyproject))
                    {
                        // Matches a line such as requires-python = ">=3.10" and captures >=3.10.
                        // The first match in the file is taken, and only double-quoted values fit
                        // the pattern.
                        var m = System.Text.RegularExpressions.Regex.Match(line, "^\\s*requires-python\\s*=\\s*\"([^\"]+)\"");
                        if (m.Success) { version = m.Groups[1].Value; break; }
                    }
                }
            }
            catch { /* unparseable toml — best-effort */ }

            deps = null;
            try
            {
                string req = Path.Combine(dir, "requirements.txt");
                // requirements.txt takes precedence; pyproject.toml is counted only when
                // requirements.txt is absent.
                if (File.Exists(req))
                {
                    // Counts non-blank lines that don't start with '#'. A file with the lines
                    // 'flask', '# web', an empty line and 'requests' gives 2. Option lines such as
                    // -r or -e are counted like packages.
                    int lines = 0;
                    foreach (string line in File.ReadLines(req))
                    {
                        string t = line.Trim();
                        if (t.Length == 0 || t.StartsWith("#")) continue;
                        lines++;
                    }
                    deps = lines;
                }
                else if (hasPyProject) deps = CountPyprojectDependencies(File.ReadAllText(Path.Combine(dir, "pyproject.toml")));
            }
            catch { /* unreadable manifest — best-effort */ }

            string? framework = DetectPythonFramework(dir, hasRequirements, hasPyProject);
            techs.Add(new DetectedTechnology(TechnologyKind.Python, "Python", version, framework, deps));
        }

        private static int? CountPyprojectDependencies(string pyprojectContent)
        {
            // Takes the first bracket list after the first occurrence of the text 'dependencies'.
            // Example: dependencies = ["flask", "requests",] yields the section '"flask",
            // "requests",', which splits into three pieces, two of them non-blank, so the result
            // is 2. An empty [] gives 0, not null.
            int idx = pyprojectContent.IndexOf("dependencies", StringComparison.Ordinal);
            if (idx < 0) return null;
            int start = pyprojectContent.IndexOf('[', idx);
            if (start < 0) return null;
            int end = pyprojectContent.IndexOf(']', start);
            if (end < 0) return null;
            string section = pyprojectContent.Substring(start + 1, end - start - 1);
            int count = 0;
            foreach (string entry in section.Split(','))
                if (!string.IsNullOrWhiteSpace(entry)) count++;
            return count;
        }

        private static string? DetectPythonFramework(string dir, bool hasRequirements, bool hasPyproject)
        {
            // Quick file-based signature first (manage.py is unambiguous for Django).
            if (File.Exists(Path.Combine(dir, "manage.py"))) return "Django";

            // The two manifests are concatenated with a newline between them so that the
            // line-anchored patterns below see the lines of both. If a read throws, whatever was
            // read before the failure is still matched.
            string contents = string.Empty;
            try
            {
                if (hasRequirements) contents = File.ReadAllText(Path.Combine(dir, "requirements.txt"));
                if (hasPyproject) contents += "\n" + File.ReadAllText(Path.Combine(dir, "pyproject.toml"));
            }
            catch { /* unreadable file — best-effort */ }
            // With no manifest text there is nothing to match, so the result is null.
            if (string.IsNullOrEmpty(contents)) return null;

            // Desktop toolkits first — a project that imports PyQt6 alongside
            // some web dependency (e.g. requests for telemetry) is still
            // primarily a desktop app, so the desktop signature has to win.
            if (System.Text.RegularExpressions.Regex.IsMatch(contents, "^\\s*PyQt[56]\\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline))
                return "PyQt";
            // Each pattern is anchored to a line start in Multiline mode and ends at a word
            // boundary, so 'PySide6==6.5' matches. A name preceded by a quote, as in a
            // pyproject.toml array entry, does not match; the Django check below adds a
            // quoted-name test for that form.
            if (System.Text.RegularExpressions.Regex.IsMatch(contents, "^\\s*PySide[26]\\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline))
                return "PySide";
            if (System.Text.RegularExpressions.Regex.IsMatch(contents, "^\\s*kivy\\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline))
                return "Kivy";
            if (System.Text.RegularExpressions.Regex.IsMatch(contents, "^\\s*wxPython\\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline))
                return "wxPython";
            if (System.Text.RegularExpressions.Regex.IsMatch(contents, "^\\s*PyGObject\\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline))
                return "GTK";

            // Web frameworks next.
            if (System.Text.RegularExpressions.Regex.IsMatch(contents, "^\\s*django\\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline) ||
                contents.Contains("Django==", StringComparison.OrdinalIgnoreCase) ||
                contents.Contains("\"django\"", StringComparison.OrdinalIgnoreCase))
                return "Django";
            // Order settles ties: a manifest listing both flask and fastapi reports Flask, and a
            // desktop toolkit above beats any web framework.
            if (System.Text.RegularExpressions.Regex.IsMatch(contents, "^\\s*flask\\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline))
                return "Flask";
            if (System.Text.RegularExpressions.Regex.IsMatch(contents, "^\\s*fastapi\\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline))
                return "FastAPI";
            if (System.Text.RegularExpressions.Regex.IsMatch(contents, "^\\s*tornado\\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline))
                return "Tornado";
            if (System.Text.RegularExpressions.Regex.IsMatch(contents, "^\\s*pyramid\\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline))
                return "Pyramid";
            if (System.Text.RegularExpressions.Regex.IsMatch(contents, "^\\s*streamlit\\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline))
                return "Streamlit";

            // Generic deps: no tell.
            return null;
        }

        private static void DetectDotNet(string dir, IReadOnlyList<string> files, List<DetectedTechnology> techs)
        {
            // A solution file alone is enough to report .NET, but only project files are read for
            // details. With just a .sln, the entry has a null version, framework and count.
            bool hasSln = files.Any(f => f.EndsWith(".sln", StringComparison.OrdinalIgnoreCase));
            List<string> projFiles = files.Where(IsDotnetProjectFile).ToList();

            // When the root has neither a solution nor a project file, project files one level
            // down are collected. App/App.csproj is found, but src/App/App.csproj is not, and
            // skip-listed folders such as bin and obj are not entered.
            if (!hasSln && projFiles.Count == 0)
            {
                try
                {
                    foreach (var sub in Directory.EnumerateDirectories(dir))
                    {
                        if (IsSkipDirectory(sub)) continue;
                        foreach (var f in Directory.EnumerateFiles(sub))
                            if (IsDotnetProjectFile(f)) projFiles.Add(f);
                    }
                }
                catch { /* unreadable directory — best-effort */ }
            }

            if (!hasSln && projFiles.Count == 0) return;

            string? targetFramework = null;
            string? detectedFramework = null;
            int? deps = null;
            try
            {
                int packageRefs = 0;
                string? matchedFramework = null;
                // At most eight project files are read. The first one with a TargetFramework or
                // TargetFrameworks element supplies the version verbatim, for example
                // 'net8.0;net9.0' for a multi-targeted project.
                foreach (string projFile in projFiles.Take(8))
                {
                    string content = File.ReadAllText(projFile);
                    if (targetFramework is null)
                    {
                        var m = System.Text.RegularExpressions.Regex.Match(content, "<TargetFrameworks?>([^<]+)</TargetFrameworks?>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        if (m.Success) targetFramework = m.Groups[1].Value.Trim();
                    }
                    // Detect UI framework type from project content, most specific first
                    if (matchedFramework is null)
                    {
                        // Only the first project that matches sets the framework. Later projects
                        // still add to the package count, and keep the version search going until
                        // a version is found. A solution with a web API project and a WPF client
                        // reports whichever of the two is read first.
                        if (content.Contains("Uno.WinUI", StringComparison.OrdinalIgnoreCase) ||
                            content.Contains("Uno.UI", StringComparison.OrdinalIgnoreCase))
                            matchedFramework = "Uno Platform";
                        else if (content.Contains("<UseWinUI>true", StringComparison.OrdinalIgnoreCase) ||
                                 content.Contains("Microsoft.WindowsAppSDK", StringComparison.OrdinalIgnoreCase))
                            matchedFramework = "WinUI 3";
                        else if (content.Contains("Microsoft.NET.Sdk.Web", StringComparison.OrdinalIgnoreCase))
                            matchedFramework = "ASP.NET Core";
                        else if (content.Contains("Microsoft.NET.Sdk.Worker", StringComparison.OrdinalIgnoreCase))
                            matchedFramework = "Worker Service";
                        else if (content.Contains("Microsoft.NET.Sdk.BlazorWebAssembly", StringComparison.OrdinalIgnoreCase) ||
                                 content.Contains("Microsoft.AspNetCore.Components", StringComparison.OrdinalIgnoreCase))
                            matchedFramework = "Blazor";
                        else if (content.Contains("<UseWPF>true", StringComparison.OrdinalIgnoreCase))
                            matchedFramework = "WPF";
                        else if (content.Contains("<UseWindowsForms>true", StringComparison.OrdinalIgnoreCase))
                            matchedFramework = "Windows Forms";
                        else if (content.Contains("<UseMaui>true", StringComparison.OrdinalIgnoreCase))
                            matchedFramework = ".NET MAUI";
                        // Avalonia detection: check for an actual Avalonia package reference, not just a bare "Avalonia" substring
                        // (which would false-positive on class names like MyAvaloniaHelper or comment text)
                        else if (System.Text.RegularExpressions.Regex.IsMatch(content,
                                 @"PackageReference\s+Include=""Avalonia""", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                            matchedFramework = "Avalonia";
                    }
                    // Counts every <PackageReference in the files read, so a package referenced by
                    // two projects counts twice.
                    packageRefs += System.Text.RegularExpressions.Regex.Matches(content, "<PackageReference\\b").Count;
                }
                detectedFramework = matchedFramework;
                deps = packageRefs > 0 ? packageRefs : null;
            }
            catch { /* unparseable project — best-effort */ }

            // The target framework string goes into the slot where other detectors put a language
            // version.
            techs.Add(new DetectedTechnology(TechnologyKind.DotNet, ".NET", targetFramework, detectedFramework, deps));
        }

        private static void DetectJavaMaven(string dir, IReadOnlyList<string> files, List<DetectedTechnology> techs)
        {
            string pom = Path.Combine(dir, "pom.xml");
            if (!File.Exists(pom)) return;

            string? framework = null;
            int? deps = null;
            try
            {
                string content = File.ReadAllText(pom);
                // Counts <dependency opening tags anywhere in pom.xml, including those under
                // dependencyManagement and plugins. The word boundary keeps <dependencies from
                // being counted.
                deps = System.Text.RegularExpressions.Regex.Matches(content, "<dependency\\b").Count;
                if (deps == 0) deps = null;
                // These are substring checks in priority order, and the first hit wins; a pom
                // mentioning both spring-boot and org.openjfx reports Spring Boot.
                if (content.Contains("spring-boot", StringComparison.OrdinalIgnoreCase)) framework = "Spring Boot";
                else if (content.Contains("io.quarkus", StringComparison.OrdinalIgnoreCase)) framework = "Quarkus";
                else if (content.Contains("io.micronaut", StringComparison.OrdinalIgnoreCase)) framework = "Micronaut";
                else if (content.Contains("org.openjfx", StringComparison.OrdinalIgnoreCase) ||
                         content.Contains("javafx-controls", StringComparison.OrdinalIgnoreCase)) framework = "JavaFX";
            }
            catch { /* unreadable manifest — best-effort */ }

            // The version stays null because no Java version is read from the pom.
            techs.Add(new DetectedTechnology(TechnologyKind.JavaMaven, "Java (Maven)", null, framework, deps));
        }

        private static void DetectJavaGradle(string dir, IReadOnlyList<string> files, List<DetectedTechnology> techs)
        {
            bool groovy = File.Exists(Path.Combine(dir, "build.gradle"));
            bool kotlin = File.Exists(Path.Combine(dir, "build.gradle.kts"));
            if (!(groovy || kotlin)) return;

            string? framework = null;
            int? deps = null;
            try
            {
                // When both build scripts exist, the Kotlin one is read.
                string buildContent = File.ReadAllText(kotlin ? Path.Combine(dir, "build.gradle.kts") : Path.Combine(dir, "build.gradle"));
                int depCount = 0;
                foreach (string rawLine in buildContent.Split('\n'))
                {
                    // TrimStart lets indented lines inside a dependencies block match. Each
                    // matching line counts once, and other configuration names such as kapt are
                    // not counted.
                    string line = rawLine.TrimStart();
                    // Count dependency declarations (implementation, api, testImplementation, etc.)
                    if (line.StartsWith("implementation ", StringComparison.OrdinalIgnoreCase) ||
                        line.StartsWith("implementation(", StringComparison.OrdinalIgnoreCase) ||
                        line.StartsWith("api ", StringComparison.OrdinalIgnoreCase) ||
                        line.StartsWith("api(", StringComparison.OrdinalIgnoreCase) ||
                        line.StartsWith("testImplementation ", StringComparison.OrdinalIgnoreCase) ||
                        line.StartsWith("testImplementation(", StringComparison.OrdinalIgnoreCase) ||
                        line.StartsWith("runtimeOnly ", StringComparison.OrdinalIgnoreCase) ||
                        line.StartsWith("runtimeOnly(", StringComparison.OrdinalIgnoreCase) ||
                        line.StartsWith("compileOnly ", StringComparison.OrdinalIgnoreCase) ||
                        line.StartsWith("compileOnly(", StringComparison.OrdinalIgnoreCase))
                        depCount++;
                }
                deps = depCount > 0 ? depCount : null;
                // The checks run in priority order. Android is chosen only when none of the
                // earlier strings appear, either through a root AndroidManifest.xml or through the
                // application plugin id. Note that 'javafx' matches case-insensitively anywhere in
                // the script.
                if (buildContent.Contains("spring-boot", StringComparison.OrdinalIgnoreCase)) framework = "Spring Boot";
                else if (buildContent.Contains("org.jetbrains.compose", StringComparison.OrdinalIgnoreCase)) framework = "Compose Desktop";
                else if (buildContent.Contains("org.openjfx", StringComparison.OrdinalIgnoreCase) ||
                         buildContent.Contains("javafx", StringComparison.OrdinalIgnoreCase)) framework = "JavaFX";
                else if (File.Exists(Path.Combine(dir, "AndroidManifest.xml")) ||
                         buildContent.Contains("com.android.application", StringComparison.OrdinalIgnoreCase)) framework = "Android";
            }
            catch { /* unreadable manifest — best-effort */ }

            // Kotlin manifests live alongside JavaGradle: report both so the
            // right toolchain version surfaces for whichever language the user works in.
            if (kotlin) techs.Add(new DetectedTechnology(TechnologyKind.Kotlin, "Kotlin", null, framework, deps));
            // With a .kts script two entries are added, Kotlin first, sharing the same framework
            // and count. Both kinds map to the same Gradle wrapper command in
            // SuggestLaunchCommand.
            techs.Add(new DetectedTechnology(TechnologyKind.JavaGradle, "Java (Gradle)", null, framework, deps));
        }

        private static void DetectGo(string dir, IReadOnlyList<string> files, List<DetectedTechnology> techs)
        {
            string goMod = Path.Combine(dir, "go.mod");
            if (!File.Exists(goMod)) return;

            string? version = null;
            string? framework = null;
            int? deps = null;
            try
            {
                string content = File.ReadAllText(goMod);
                foreach (string line in content.Split('\n'))
                {
                    // The first 'go <version>' directive is taken, so 'go 1.22' gives '1.22'. A
                    // 'toolchain go1.22' line does not match, because the pattern needs the word
                    // go at the start of the line.
                    var m = System.Text.RegularExpressions.Regex.Match(line, "^\\s*go\\s+(\\S+)");
                    if (m.Success) { version = m.Groups[1].Value; break; }
                }
                // Count require statements
                int require = 0;
                // Inside a 'require (' block, every non-blank, non-comment line before ')' counts,
                // and a single-line 'require mod v1' counts once. A block with two modules plus
                // one standalone require gives 3. Lines ending in // indirect are counted, because
                // the comment is not at the start of the line.
                bool inRequireBlock = false;
                foreach (string line in content.Split('\n'))
                {
                    string trimmed = line.Trim();
                    if (trimmed.StartsWith("require (")) inRequireBlock = true;
                    else if (inRequireBlock)
                    {
                        if (trimmed.StartsWith(")")) { inRequireBlock = false; continue; }
                        if (trimmed.Length > 0 && !trimmed.StartsWith("//")) require++;
                    }
                    else if (trimmed.StartsWith("require ") && !trimmed.Contains("("))
                        require++;
                }
                deps = require > 0 ? require : null;
                // The first hit wins, with desktop toolkits checked before web frameworks.
                if (content.Contains("wailsapp/wails", StringComparison.OrdinalIgnoreCase)) framework = "Wails";
                else if (content.Contains("fyne.io/fyne", StringComparison.OrdinalIgnoreCase)) framework = "Fyne";
                else if (content.Contains("gotk3/gotk3", StringComparison.OrdinalIgnoreCase)) framework = "GTK";
                else if (content.Contains("gin-gonic/gin", StringComparison.OrdinalIgnoreCase)) framework = "Gin";
                else if (content.Contains("labstack/echo", StringComparison.OrdinalIgnoreCase)) framework = "Echo";
                else if (content.Contains("gofiber/fiber", StringComparison.OrdinalIgnoreCase)) framework = "Fiber";
                else if (content.Contains("astaxie/beego", StringComparison.OrdinalIgnoreCase) ||
                         content.Contains("beego/beego", StringComparison.OrdinalIgnoreCase)) framework = "Beego";
            }
            catch { /* unreadable manifest — best-effort */ }

            techs.Add(new DetectedTechnology(TechnologyKind.Go, "Go", version, framework, deps));
        }

        private static void DetectRust(string dir, IReadOnlyList<string> files, List<DetectedTechnology> techs)
        {
            string cargo = Path.Combine(dir, "Cargo.toml");
            if (!File.Exists(cargo)) return;

            string? version = null;
            string? framework = null;
            int? deps = null;
            try
            {
                string content = File.ReadAllText(cargo);
                foreach (string line in content.Split('\n'))
                {
                    // Captures the quoted rust-version value, for example "1.74" gives 1.74; the
                    // first match in the file is used.
                    var m = System.Text.RegularExpressions.Regex.Match(line, "^\\s*rust-version\\s*=\\s*\"([^\"]+)\"");
                    if (m.Success) { version = m.Groups[1].Value; break; }
                }
                // Count dependencies in [dependencies] section
                deps = CountTomlDependencies(content);
                // The crate name must start a line and be followed by '=', so an entry inside a
                // dependency table matches but a table header like [dependencies.egui] does not.
                // The first match in this order wins, with GUI crates ahead of web ones.
                if (System.Text.RegularExpressions.Regex.IsMatch(content, "^\\s*eframe\\s*=", System.Text.RegularExpressions.RegexOptions.Multiline) ||
                    System.Text.RegularExpressions.Regex.IsMatch(content, "^\\s*egui\\s*=", System.Text.RegularExpressions.RegexOptions.Multiline)) framework = "egui";
                else if (System.Text.RegularExpressions.Regex.IsMatch(content, "^\\s*iced\\s*=", System.Text.RegularExpressions.RegexOptions.Multiline)) framework = "iced";
                else if (System.Text.RegularExpressions.Regex.IsMatch(content, "^\\s*slint\\s*=", System.Text.RegularExpressions.RegexOptions.Multiline)) framework = "Slint";
                else if (System.Text.RegularExpressions.Regex.IsMatch(content, "^\\s*gtk4?\\s*=", System.Text.RegularExpressions.RegexOptions.Multiline)) framework = "GTK";
                else if (System.Text.RegularExpressions.Regex.IsMatch(content, "^\\s*actix-web\\s*=", System.Text.RegularExpressions.RegexOptions.Multiline)) framework = "Actix-web";
                else if (System.Text.RegularExpressions.Regex.IsMatch(content, "^\\s*axum\\s*=", System.Text.RegularExpressions.RegexOptions.Multiline)) framework = "Axum";
                else if (System.Text.RegularExpressions.Regex.IsMatch(content, "^\\s*rocket\\s*=", System.Text.RegularExpressions.RegexOptions.Multiline)) framework = "Rocket";
                else if (System.Text.RegularExpressions.Regex.IsMatch(content, "^\\s*warp\\s*=", System.Text.RegularExpressions.RegexOptions.Multiline)) framework = "Warp";
                else if (System.Text.RegularExpressions.Regex.IsMatch(content, "^\\s*bevy\\s*=", System.Text.RegularExpressions.RegexOptions.Multiline)) framework = "Bevy";
                else if (System.Text.RegularExpressions.Regex.IsMatch(content, "^\\s*tauri\\s*=", System.Text.RegularExpressions.RegexOptions.Multiline)) framework = "Tauri";
            }
            catch { /* unreadable manifest — best-effort */ }

            techs.Add(new DetectedTechnology(TechnologyKind.Rust, "Rust", version, framework, deps));
        }

        private static int? CountTomlDependencies(string content)
        {
            // A header line turns counting on for [dependencies], [dev-dependencies] and
            // [build-dependencies], and off for any other header. Inside those sections, every
            // non-comment line containing '=' counts. Example: [dependencies] with serde and
            // tokio, then [dev-dependencies] with criterion, gives 3. A multi-line inline table
            // adds one for each of its lines that contains '='.
            int count = 0;
            bool inDependencies = false;
            foreach (string rawLine in content.Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inDependencies = line.Equals("[dependencies]", StringComparison.OrdinalIgnoreCase) ||
                                     line.Equals("[dev-dependencies]", StringComparison.OrdinalIgnoreCase) ||
                                     line.Equals("[build-dependencies]", StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (inDependencies && line.Contains('='))
                    count++;
            }
            // Zero is reported as null, which matches the other detectors' count convention.
            return count > 0 ? count : null;
        }

        private static void DetectPhp(string dir, IReadOnlyList<string> files, List<DetectedTechnology> techs)
        {
            bool hasComposer = File.Exists(Path.Combine(dir, "composer.json"));
            // A top-level .php file alone reports PHP with no composer data, and the filesystem
            // fallback below can still name a framework.
            bool hasPhp = HasFileWithExtension(files, ".php");
            if (!(hasComposer || hasPhp)) return;

            string? version = null;
            string? framework = null;
            int? deps = null;
            try
            {
                string composerPath = Path.Combine(dir, "composer.json");
                if (File.Exists(composerPath))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(composerPath), JsonOptions);
                    var root = doc.RootElement;

                    if (root.TryGetProperty("require", out var reqObj) &&
                        reqObj.TryGetProperty("php", out var phpReq))
                    {
                        // The require.php constraint, for example '^8.1', becomes the version. A
                        // non-string value throws into the catch.
                        version = phpReq.GetString();
                    }

                    int count = 0;
                    count += CountObjectProperties(root, "require");
                    count += CountObjectProperties(root, "require-dev");
                    // The php platform entry is not a package, so it is subtracted. require {php,
                    // laravel/framework} plus require-dev {phpunit} gives 3 - 1 = 2. Extension
                    // entries such as ext-json stay counted. When the total is 0, deps stays null.
                    if (count > 0)
                    {
                        // exclude the php version pseudo-entry
                        if (root.TryGetProperty("require", out var r) && r.TryGetProperty("php", out _)) count--;
                        deps = count;
                    }

                    framework = DetectPhpFramework(root);
                }
            }
            catch { /* unparseable manifest — best-effort */ }

            // CMS-style PHP projects (WordPress, Magento) often don't declare
            // their framework in composer.json. Fall back to a filesystem
            // signature when the composer scan found nothing.
            if (framework is null)
            {
                // Checked only when composer.json named no framework, so a framework declared
                // through composer takes priority over these marker files.
                if (File.Exists(Path.Combine(dir, "wp-config.php"))) framework = "WordPress";
                else if (File.Exists(Path.Combine(dir, "bin", "magento")) ||
                         File.Exists(Path.Combine(dir, "app", "Mage.php"))) framework = "Magento";
            }

            techs.Add(new DetectedTechnology(TechnologyKind.Php, "PHP", version, framework, deps));
        }

        private static string? DetectPhpFramework(JsonElement composerRoot)
        {
            var deps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddObjectKeys(composerRoot, "require", deps);
            AddObjectKeys(composerRoot, "require-dev", deps);
            // Specific frameworks before generic.
            (string Pkg, string Fw)[] candidates =
            {
                ("magento/product-community-edition", "Magento"),
                ("magento/product-enterprise-edition", "Magento"),
                ("magento/magento2-base", "Magento"),
                ("magento/framework", "Magento"),
                ("symfony/framework-bundle", "Symfony"),
                ("symfony/symfony", "Symfony"),
                ("laravel/framework", "Laravel"),
                ("drupal/core", "Drupal"),
                ("drupal/core-recommended", "Drupal"),
                ("codeigniter4/framework", "CodeIgniter"),
                ("yiisoft/yii2", "Yii"),
                ("cakephp/cakephp", "CakePHP"),
                ("slim/slim", "Slim"),
                ("statamic/cms", "Statamic"),
                ("getgrav/grav", "Grav"),
            };
            // The first match in candidate order decides, not the order in composer.json. A
            // manifest requiring both symfony/framework-bundle and laravel/framework reports
            // Symfony.
            foreach (var (pkg, fw) in candidates)
            {
                if (deps.Contains(pkg)) return fw;
            }
            return null;
        }

        private static void DetectRuby(string dir, IReadOnlyList<string> files, List<DetectedTechnology> techs)
        {
            bool hasGemfile = File.Exists(Path.Combine(dir, "Gemfile"));
            bool hasRubyVersion = File.Exists(Path.Combine(dir, ".ruby-version"));
            bool hasAnyRb = HasFileWithExtension(files, ".rb");
            if (!(hasGemfile || hasRubyVersion || hasAnyRb)) return;

            string? version = null;
            string? framework = null;
            int? deps = null;

            try
            {
                if (hasRubyVersion)
                {
                    // .ruby-version is used verbatim after trimming, for example '3.2.2'; no
                    // version is read from the Gemfile.
                    version = File.ReadAllText(Path.Combine(dir, ".ruby-version")).Trim();
                }
                if (hasGemfile)
                {
                    string gemfile = File.ReadAllText(Path.Combine(dir, "Gemfile"));
                    int gems = 0;
                    // Counts lines that begin with 'gem ' after trimming. Gems inside group blocks
                    // count, and commented-out lines don't start with 'gem', so they don't.
                    foreach (string line in gemfile.Split('\n'))
                        if (line.Trim().StartsWith("gem ", StringComparison.OrdinalIgnoreCase)) gems++;
                    deps = gems > 0 ? gems : null;

                    // A config/application.rb file marks Rails even when the Gemfile doesn't name
                    // it. This test sits inside the Gemfile branch, so without a Gemfile no
                    // framework is set.
                    if (File.Exists(Path.Combine(dir, "config", "application.rb")) ||
                        System.Text.RegularExpressions.Regex.IsMatch(gemfile, "^\\s*gem\\s+['\"]rails['\"]", System.Text.RegularExpressions.RegexOptions.Multiline))
                        framework = "Rails";
                    else if (System.Text.RegularExpressions.Regex.IsMatch(gemfile, "^\\s*gem\\s+['\"]sinatra['\"]", System.Text.RegularExpressions.RegexOptions.Multiline))
                        framework = "Sinatra";
                    else if (System.Text.RegularExpressions.Regex.IsMatch(gemfile, "^\\s*gem\\s+['\"]hanami['\"]", System.Text.RegularExpressions.RegexOptions.Multiline))
                        framework = "Hanami";
                }
            }
            catch { /* unreadable manifest — best-effort */ }

            techs.Add(new DetectedTechnology(TechnologyKind.Ruby, "Ruby", version, framework, deps));
        }

        private static void DetectSwift(string dir, IReadOnlyList<string> files, List<DetectedTechnology> techs)
        {
            // Either Package.swift or a top-level .swift file adds an entry with no version,
            // framework or count.
            bool hasPackageSwift = File.Exists(Path.Combine(dir, "Package.swift"));
            bool hasSwiftFile = HasFileWithExtension(files, ".swift");
            if (!(hasPackageSwift || hasSwiftFile)) return;

            techs.Add(new DetectedTechnology(TechnologyKind.Swift, "Swift", null));
        }

        private static void DetectDart(string dir, IReadOnlyList<string> files, List<DetectedTechnology> techs)
        {
            string pubspec = Path.Combine(dir, "pubspec.yaml");
            if (!File.Exists(pubspec)) return;

            bool isFlutter = false;
            string? sdk = null;
            int? deps = null;
            try
            {
                string content = File.ReadAllText(pubspec);
                // A top-level or indented 'flutter:' key marks Flutter; this covers both the SDK
                // dependency entry and the flutter section of pubspec.yaml.
                isFlutter = System.Text.RegularExpressions.Regex.IsMatch(content, "^\\s*flutter\\s*:", System.Text.RegularExpressions.RegexOptions.Multiline);
                // The first 'sdk:' line supplies the version with quotes stripped, so sdk:
                // '>=3.0.0 <4.0.0' gives >=3.0.0 <4.0.0.
                var sdkMatch = System.Text.RegularExpressions.Regex.Match(content, "^\\s*sdk\\s*:\\s*['\"]?([^'\"\\r\\n]+)", System.Text.RegularExpressions.RegexOptions.Multiline);
                if (sdkMatch.Success) sdk = sdkMatch.Groups[1].Value.Trim();
                deps = CountPubspecDependencies(content);
            }
            catch { /* unreadable manifest — best-effort */ }

            // Flutter with desktop platform folders counts as Desktop, otherwise Mobile.
            FrameworkCategory category = FrameworkCategory.Unknown;
            // Desktop needs a windows, macos or linux platform folder at the root; a Flutter
            // project without one is labelled Mobile. Because a category is set here, the
            // CategorizeFramework pass leaves this entry alone. Plain Dart stays Unknown and has
            // no framework.
            if (isFlutter)
            {
                category = Directory.Exists(Path.Combine(dir, "windows")) ||
                           Directory.Exists(Path.Combine(dir, "macos")) ||
                           Directory.Exists(Path.Combine(dir, "linux"))
                    ? FrameworkCategory.Desktop
                    : FrameworkCategory.Mobile;
            }

            techs.Add(new DetectedTechnology(
                TechnologyKind.Dart,
                isFlutter ? "Flutter" : "Dart",
                sdk,
                isFlutter ? "Flutter" : null,
                deps,
                category));
        }

        private static int? CountPubspecDependencies(string content)
        {
            int count = 0;
            bool inDeps = false;
            foreach (string line in content.Split('\n'))
            {
                // A line that starts with a non-whitespace character is a top-level key, and it
                // resets the section flag.
                if (line.Length > 0 && !char.IsWhiteSpace(line[0]))
                {
                    // Top-level key — start tracking when we hit "dependencies:" or "dev_dependencies:"
                    inDeps = line.StartsWith("dependencies:", StringComparison.OrdinalIgnoreCase) ||
                             line.StartsWith("dev_dependencies:", StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                // Only keys indented by exactly two whitespace characters count. After
                // 'dependencies:', the lines '  http: ^1.0', '  flutter:' and '    sdk: flutter'
                // give 2, because the four-space sdk line fails the pattern.
                if (inDeps && System.Text.RegularExpressions.Regex.IsMatch(line, "^\\s{2}[A-Za-z_][\\w-]*\\s*:"))
                    count++;
            }
            return count > 0 ? count : null;
        }

        private static void DetectScala(string dir, IReadOnlyList<string> files, List<DetectedTechnology> techs)
        {
            bool hasBuildSbt = File.Exists(Path.Combine(dir, "build.sbt"));
            bool hasScalaFile = HasFileWithExtension(files, ".scala");
            if (!(hasBuildSbt || hasScalaFile)) return;

            string? framework = null;
            int? deps = null;
            try
            {
                string build = Path.Combine(dir, "build.sbt");
                if (File.Exists(build))
                {
                    string content = File.ReadAllText(build);
                    // Counts 'libraryDependencies +=' statements, one per match; zero becomes
                    // null.
                    deps = System.Text.RegularExpressions.Regex.Matches(content, "libraryDependencies\\s*\\+=").Count;
                    if (deps == 0) deps = null;
                    // Case-insensitive substring checks, with Akka tested before Play.
                    if (content.Contains("akka", StringComparison.OrdinalIgnoreCase)) framework = "Akka";
                    else if (content.Contains("play", StringComparison.OrdinalIgnoreCase)) framework = "Play";
                }
            }
            catch { /* unreadable manifest — best-effort */ }

            techs.Add(new DetectedTechnology(TechnologyKind.Scala, "Scala", null, framework, deps));
        }

        private static void DetectElixir(string dir, IReadOnlyList<string> files, List<DetectedTechnology> techs)
        {
            if (!File.Exists(Path.Combine(dir, "mix.exs"))) return;

            string? framework = null;
            int? deps = null;
            try
            {
                string content = File.ReadAllText(Path.Combine(dir, "mix.exs"));
                // Counts tuples of the form {:name, anywhere in mix.exs, so {:phoenix, "~> 1.7"}
                // and {:jason, "~> 1.4"} give 2.
                deps = System.Text.RegularExpressions.Regex.Matches(content, "\\{:\\w+,").Count;
                if (deps == 0) deps = null;
                if (content.Contains(":phoenix", StringComparison.Ordinal)) framework = "Phoenix";
            }
            catch { /* unreadable manifest — best-effort */ }

            techs.Add(new DetectedTechnology(TechnologyKind.Elixir, "Elixir", null, framework, deps));
        }

        private static void DetectHaskell(string dir, IReadOnlyList<string> files, List<DetectedTechnology> techs)
        {
            // A root stack.yaml, a cabal.project, or any top-level .cabal file qualifies; no
            // version or framework is read.
            bool hasHaskellManifest = File.Exists(Path.Combine(dir, "stack.yaml")) ||
                                      File.Exists(Path.Combine(dir, "cabal.project")) ||
                                      files.Any(f => f.EndsWith(".cabal", StringComparison.OrdinalIgnoreCase));
            if (!hasHaskellManifest) return;

            techs.Add(new DetectedTechnology(TechnologyKind.Haskell, "Haskell", null));
        }

        private static void DetectCpp(string dir, IReadOnlyList<string> files, List<DetectedTechnology> techs)
        {
            bool hasCMake = File.Exists(Path.Combine(dir, "CMakeLists.txt"));
            bool hasCpp = HasFileWithExtension(files, ".cpp") ||
                          HasFileWithExtension(files, ".cc") ||
                          HasFileWithExtension(files, ".cxx") ||
                          HasFileWithExtension(files, ".hpp");
            if (!(hasCMake || hasCpp)) return;

            string? framework = null;
            string cmake = Path.Combine(dir, "CMakeLists.txt");
            if (File.Exists(cmake))
            {
                // Any CMakeLists.txt first sets 'CMake' as the framework, and the checks below may
                // replace it with a GUI toolkit name. Without a CMake file, the framework stays
                // null.
                framework = "CMake";
                // Refine framework by scanning common C++ framework patterns in CMakeLists.txt
                try
                {
                    string content = File.ReadAllText(cmake);
                    // The first toolkit match wins, with Qt checked through either find_package or
                    // a Qt5::/Qt6:: target reference.
                    if (System.Text.RegularExpressions.Regex.IsMatch(content, @"find_package\s*\(\s*Qt[56]\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ||
                        System.Text.RegularExpressions.Regex.IsMatch(content, @"\bQt[56]::", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        framework = "Qt";
                    else if (System.Text.RegularExpressions.Regex.IsMatch(content, @"find_package\s*\(\s*wxWidgets\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        framework = "wxWidgets";
                    else if (System.Text.RegularExpressions.Regex.IsMatch(content, @"find_package\s*\(\s*gtkmm", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ||
                             System.Text.RegularExpressions.Regex.IsMatch(content, @"\bgtk(\+-3\.0|4|mm)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        framework = "GTK";
                }
                catch { /* unreadable manifest — best-effort */ }
            }

            techs.Add(new DetectedTechnology(TechnologyKind.Cpp, "C++", null, framework));
        }

        private static void DetectC(string dir, IReadOnlyList<string> files, List<DetectedTechnology> techs)
        {
            // C vs C++ disambiguation: if C++ was already detected, don't report C as well.
            if (techs.Any(t => t.Kind == TechnologyKind.Cpp)) return;
            // Requires both a .c or .h file and a Makefile in either case spelling. C sources
            // without a Makefile report nothing.
            bool hasC = HasFileWithExtension(files, ".c") || HasFileWithExtension(files, ".h");
            bool hasMakefile = File.Exists(Path.Combine(dir, "Makefile")) || File.Exists(Path.Combine(dir, "makefile"));
            if (hasC && hasMakefile)
            {
                techs.Add(new DetectedTechnology(TechnologyKind.C, "C", null));
            }
        }

        private static void DetectShell(string dir, IReadOnlyList<string> files, List<DetectedTechnology> techs)
        {
            // A single top-level .sh file is enough. This detector runs late, so it drives the
            // launch command only when nothing earlier was detected.
            if (HasFileWithExtension(files, ".sh"))
                techs.Add(new DetectedTechnology(TechnologyKind.Shell, "Shell", null));
        }

        private static void DetectPowerShell(string dir, IReadOnlyList<string> files, List<DetectedTechnology> techs)
        {
            if (HasFileWithExtension(files, ".ps1") || HasFileWithExtension(files, ".psm1"))
                techs.Add(new DetectedTechnology(TechnologyKind.PowerShell, "PowerShell", null));
        }

        private static void DetectLua(string dir, IReadOnlyList<string> files, List<DetectedTechnology> techs)
        {
            if (HasFileWithExtension(files, ".lua"))
                techs.Add(new DetectedTechnology(TechnologyKind.Lua, "Lua", null));
        }

        /// <summary>
        /// Scans immediate subdirectories of <paramref name="rootDir"/> for nested project roots
        /// (e.g. monorepo <c>app/</c>, <c>frontend/</c>, <c>backend/</c>, <c>apps/web/</c>).
        /// Each subfolder that yields detections becomes a <see cref="NestedProject"/>.
        /// Containers that just group other folders (e.g. <c>apps/</c>, <c>packages/</c>) are
        /// flattened one level deeper so each named child becomes its own entry.
        /// </summary>
        private IReadOnlyList<NestedProject> ScanNestedProjects(string rootDir, CancellationToken ct)
        {
            var nested = new List<NestedProject>();
            try
            {
                foreach (var sub in Directory.EnumerateDirectories(rootDir))
                {
                    ct.ThrowIfCancellationRequested();
                    // The cap is checked before each root child and again inside container
                    // folders, and each TryAddNested call adds at most one entry, so the list
                    // never exceeds MaxNestedProjects.
                    if (nested.Count >= MaxNestedProjects) break;
                    // Skip-listed names are compared by folder name, so build or vendor folders
                    // are not inspected. Hidden folders that are not in the list, such as .github,
                    // are inspected.
                    if (IsSkipDirectory(sub)) continue;

                    // Container folders (apps/, packages/, services/, modules/) group other projects.
                    string subName = Path.GetFileName(sub);
                    // A container folder is not itself a candidate; its children are. apps/web and
                    // apps/api become separate entries with relative paths 'apps/web' and
                    // 'apps/api', and only one level is flattened.
                    if (MonorepoContainers.Contains(subName, StringComparer.OrdinalIgnoreCase))
                    {
                        foreach (var inner in Directory.EnumerateDirectories(sub))
                        {
                            if (nested.Count >= MaxNestedProjects) break;
                            if (IsSkipDirectory(inner)) continue;
                            TryAddNested(rootDir, inner, nested, ct);
                        }
                    }
                    else
                    {
                        TryAddNested(rootDir, sub, nested, ct);
                    }
                }
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Nested-project scan in {Dir} failed", rootDir); }
            // Any exception during the scan, such as an access error on one child, ends the scan,
            // and the entries gathered so far are returned.
            return nested;
        }

        private void TryAddNested(string rootDir, string candidateDir, List<NestedProject> nested, CancellationToken ct)
        {
            // Runs the full detector set on the subfolder but not the nested or top-level scans,
            // so detection goes no deeper than this.
            var innerTechs = InspectDirectory(candidateDir, ct);
            // Folders without a recognised stack, such as a docs or assets folder, are dropped.
            if (innerTechs.Count == 0) return;

            // The path is made relative to the root and uses forward slashes, so 'apps\web'
            // becomes 'apps/web'.
            string relative = Path.GetRelativePath(rootDir, candidateDir).Replace('\\', '/');
            nested.Add(new NestedProject(relative, candidateDir, innerTechs));
        }

        private static string? SuggestLaunchCommand(string dir, IReadOnlyList<DetectedTechnology> techs)
        {
            // No detections means no command. This null differs from the empty string
            // SuggestPhpCommand returns for projects that serve themselves.
            if (techs.Count == 0) return null;

            // Only the first detection decides. Its Kind picks the tool, and for several kinds its
            // Framework or files on disk refine the command.
            switch (techs[0].Kind)
            {
                case TechnologyKind.NodeJs:
                    // Tauri and Neutralino get their own commands; Electron and every other
                    // framework fall to the package.json script lookup.
                    return techs[0].Framework switch
                    {
                        "Tauri" => SuggestTauriNodeCommand(dir),
                        "Neutralino" => "neu run",
                        _ => SuggestNodeCommand(dir),
                    };
                case TechnologyKind.Python:
                    return SuggestPythonCommand(dir);
                case TechnologyKind.DotNet:
                    return "dotnet run";
                case TechnologyKind.JavaMaven:
                    // Frameworks without a case here, including Quarkus and Micronaut, fall to
                    // 'mvn compile exec:java'.
                    return techs[0].Framework switch
                    {
                        "Spring Boot" => "mvn spring-boot:run",
                        "JavaFX" => "mvn javafx:run",
                        _ => "mvn compile exec:java",
                    };
                case TechnologyKind.JavaGradle:
                case TechnologyKind.Kotlin:
                    // The command is chosen for the operating system running the inspection, and
                    // it invokes the project's Gradle wrapper script.
                    return OperatingSystem.IsWindows() ? "gradlew.bat run" : "./gradlew run";
                case TechnologyKind.Go:
                    return techs[0].Framework == "Wails" ? "wails dev" : "go run .";
                case TechnologyKind.Rust:
                    return techs[0].Framework == "Tauri" ? "cargo tauri dev" : "cargo run";
                case TechnologyKind.Php:
                    // The PHP command depends on the framework and, in the fallback, on whether a
                    // public folder exists.
                    return SuggestPhpCommand(dir, techs[0].Framework);
                case TechnologyKind.Ruby:
                    return SuggestRubyCommand(dir, techs[0].Framework);
                case TechnologyKind.Swift:
                    return "swift run";
                case TechnologyKind.Dart:
                    return techs[0].Framework == "Flutter" ? "flutter run" : "dart run";
                case TechnologyKind.Scala:
                    return "sbt run";
                case TechnologyKind.Elixir:
                    return "mix run --no-halt";
                case TechnologyKind.Haskell:
                    return File.Exists(Path.Combine(dir, "stack.yaml")) ? "stack run" : "cabal run";
                case TechnologyKind.Cpp:
                    return File.Exists(Path.Combine(dir, "CMakeLists.txt"))
                        ? "cmake --build build && build/app"
                        : "make run";
                case TechnologyKind.C:
                    return "make run";
                case TechnologyKind.Shell:
                    // Script kinds run the first matching top-level script that enumeration
                    // returns, so which one is picked depends on file-system order.
                    return SuggestScriptCommand(dir, "*.sh", "bash ");
                case TechnologyKind.PowerShell:
                    return SuggestScriptCommand(dir, "*.ps1", "pwsh -File ");
                case TechnologyKind.Lua:
                    return SuggestScriptCommand(dir, "*.lua", "lua ");
                default:
                    return null;
            }
        }

        private static string SuggestNodeCommand(string dir)
        {
            // Prefer "npm run dev" if package.json defines a dev script; otherwise npm start. Fallback safe.
            try
            {
                string pkg = Path.Combine(dir, "package.json");
                if (File.Exists(pkg))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(pkg), JsonOptions);
                    if (doc.RootElement.TryGetProperty("scripts", out var scripts))
                    {
                        // When neither script exists, or package.json is missing or malformed,
                        // 'npm start' is still returned.
                        if (scripts.TryGetProperty("dev", out _)) return "npm run dev";
                        if (scripts.TryGetProperty("start", out _)) return "npm start";
                    }
                }
            }
            catch { /* unparseable package.json — fall back to npm start */ }
            return "npm start";
        }

        private static string SuggestTauriNodeCommand(string dir)
        {
            // If package.json has a "tauri" script, prefer that. Fall back to
            // the canonical "npx tauri dev" if nothing is wired yet.
            try
            {
                string pkg = Path.Combine(dir, "package.json");
                if (File.Exists(pkg))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(pkg), JsonOptions);
                    // The presence of a script named tauri is enough for this suggestion; the
                    // script's contents are not checked.
                    if (doc.RootElement.TryGetProperty("scripts", out var scripts) &&
                        scripts.TryGetProperty("tauri", out _))
                        return "npm run tauri dev";
                }
            }
            catch { /* unparseable package.json — fall back to npx tauri dev */ }
            return "npx tauri dev";
        }

        private static string SuggestPythonCommand(string dir)
        {
            // manage.py wins, then main.py, app.py and run.py in that order. With none present,
            // the result is a placeholder containing <module> that the user has to edit.
            if (File.Exists(Path.Combine(dir, "manage.py"))) return "python manage.py runserver";
            foreach (string entry in new[] { "main.py", "app.py", "run.py" })
            {
                if (File.Exists(Path.Combine(dir, entry))) return $"python {entry}";
            }
            return "python -m <module>";
        }

        private static string SuggestPhpCommand(string dir, string? framework)
        {
            if (framework == "Symfony") return "symfony serve";
            if (framework == "Laravel") return "php artisan serve";
            if (framework == "CodeIgniter") return "php spark serve";
            // CMS-style trees (WordPress, Magento) have their own entry scripts;
            // suggesting "php -S" blindly serves the wrong index. Empty string
            // means "the project ships its own router, no shell command needed".
            if (framework == "WordPress" || framework == "Magento") return string.Empty;
            // Any other PHP project serves public/ when it exists and the project root otherwise,
            // on port 8000, for example 'php -S localhost:8000 -t public'.
            string entryDir = Directory.Exists(Path.Combine(dir, "public")) ? "public" : ".";
            return $"php -S localhost:8000 -t {entryDir}";
        }

        private static string SuggestRubyCommand(string dir, string? framework)
        {
            if (framework == "Rails") return "bundle exec rails server";
            // When a Gemfile exists the chosen entry file is run through Bundler.
            bool bundled = File.Exists(Path.Combine(dir, "Gemfile"));
            // A Gemfile plus app.rb gives 'bundle exec ruby app.rb'. With none of the three entry
            // files present, the command still names main.rb as the default.
            foreach (string entry in new[] { "main.rb", "app.rb", "server.rb" })
            {
                if (File.Exists(Path.Combine(dir, entry))) return bundled ? $"bundle exec ruby {entry}" : $"ruby {entry}";
            }
            return bundled ? "bundle exec ruby main.rb" : "ruby main.rb";
        }

        private static string SuggestScriptCommand(string dir, string globPattern, string prefix)
        {
            try
            {
                // The glob searches only the top folder.
                string? first = Directory.EnumerateFiles(dir, globPattern, SearchOption.TopDirectoryOnly).FirstOrDefault();
                if (first is not null) return prefix + Path.GetFileName(first);
            }
            catch { /* unreadable directory — best-effort */ }
            // When no file matches or enumeration throws, the bare interpreter is returned with
            // its trailing space trimmed, for example 'bash' or 'pwsh -File'.
            return prefix.Trim();
        }

        // --- helpers ----------------------------------------------------

        private static IReadOnlyList<string> ListTopLevelFiles(string directory)
        {
            // An unreadable directory yields an empty list. The extension-based detectors then see
            // nothing, while the manifest-based ones still run, because they call File.Exists.
            try
            {
                var result = new List<string>();
                foreach (string f in Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly))
                {
                    result.Add(f);
                    // Collection stops at MaxFilesScanned, so the list holds at most that many
                    // full paths.
                    if (result.Count >= MaxFilesScanned) break;
                }
                return result;
            }
            catch { return Array.Empty<string>(); }
        }

        private static bool HasFileWithExtension(IReadOnlyList<string> files, string extension)
        {
            // A case-insensitive suffix test on the full path, so 'RUN.SH' counts for '.sh'. The
            // leading dot keeps '.c' from matching 'x.cc'.
            for (int i = 0; i < files.Count; i++)
                if (files[i].EndsWith(extension, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static bool IsDotnetProjectFile(string path)
        {
            // Covers the three language project types; solution files are tested separately in
            // DetectDotNet.
            return path.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".fsproj", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".vbproj", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSkipDirectory(string path)
        {
            // Only the last path segment is compared, case-insensitively, so 'apps/bin' is skipped
            // but a folder named 'binaries' is not.
            string name = Path.GetFileName(path);
            return SkipDirectories.Contains(name);
        }

        private static int CountObjectProperties(JsonElement root, string propertyName)
        {
            // A missing property, or a value that isn't an object such as an array, counts as 0
            // instead of throwing.
            if (!root.TryGetProperty(propertyName, out var obj) || obj.ValueKind != JsonValueKind.Object) return 0;
            int count = 0;
            foreach (var _ in obj.EnumerateObject()) count++;
            return count;
        }

        private static void AddObjectKeys(JsonElement root, string propertyName, HashSet<string> sink)
        {
            // Only the keys are added, not the values, and the caller's set comparer decides how
            // duplicates merge.
            if (!root.TryGetProperty(propertyName, out var obj) || obj.ValueKind != JsonValueKind.Object) return;
            foreach (var prop in obj.EnumerateObject()) sink.Add(prop.Name);
        }

        /// <summary>
        /// Shared parse options: comments are skipped and trailing commas are allowed, so manifests
        /// containing either still parse instead of falling into the detectors' catch blocks.
        /// </summary>
        private static readonly JsonDocumentOptions JsonOptions = new JsonDocumentOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip,
        };

        /// <summary>Directories that, when they're the parent layer, contain multiple child projects.</summary>
        private static readonly string[] MonorepoContainers =
            { "apps", "packages", "services", "modules", "libs" };

        /// <summary>
        /// One case-insensitive set shared by the nested scan, the top-level folder listing and the
        /// .NET subfolder search; adding a name here hides that folder from all three.
        /// </summary>
        private static readonly HashSet<string> SkipDirectories = new(StringComparer.OrdinalIgnoreCase)
        {
            "node_modules", "bin", "obj", "target", "build", "dist", "out", ".git", ".svn", ".hg",
            ".idea", ".vscode", ".vs", "venv", ".venv", "__pycache__", ".pytest_cache", "vendor", "Pods"
        };
    }
}
