// Stand-in for Nancy.ViewEngines.Razor (IRazorConfiguration and the Razor view engine): only the members this program calls.
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Razor;
using System.Web.Razor.Generator;
using Microsoft.CSharp;

namespace Nancy.ViewEngines.Razor {
    /// <summary>
    /// The assemblies and namespaces the views are compiled with.
    /// </summary>
    public interface IRazorConfiguration {
        /// <summary>
        /// Whether the model's namespace is imported into each view.
        /// </summary>
        bool AutoIncludeModelNamespace { get; }

        /// <summary>
        /// Names of the assemblies the views reference (simple or full names).
        /// </summary>
        IEnumerable<string> GetAssemblyNames();

        /// <summary>
        /// Namespaces imported into every view.
        /// </summary>
        IEnumerable<string> GetDefaultNamespaces();
    }

    /// <summary>
    /// Renders <c>.cshtml</c> views below <c>&lt;base directory&gt;/Views</c>, compiled once with Razor and CodeDom.
    /// </summary>
    public sealed class RazorViewEngine : IViewEngine {
        private readonly IRazorConfiguration _configuration;
        private readonly Dictionary<string, Type> _views = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Creates an engine compiling with <paramref name="configuration"/>.
        /// </summary>
        public RazorViewEngine(IRazorConfiguration configuration) {
            _configuration = configuration;
        }

        /// <inheritdoc />
        public string RenderView(string viewPath, object model, NancyContext context) {
            string body = null;
            while (!string.IsNullOrEmpty(viewPath)) {
                var view = (NancyRazorViewBase)Activator.CreateInstance(GetView(viewPath, model));
                body = view.Render(model, context, body);
                viewPath = view.Layout;
            }
            return body;
        }

        // Returns the compiled view class, compiling it on first use.
        private Type GetView(string viewPath, object model) {
            var modelNamespace = _configuration.AutoIncludeModelNamespace ? model?.GetType().Namespace : null;
            lock (_views) {
                if (!_views.TryGetValue(viewPath + "|" + modelNamespace, out var view)) {
                    _views[viewPath + "|" + modelNamespace] = view = Compile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Views", viewPath + ".cshtml"), modelNamespace);
                }
                return view;
            }
        }

        // Generates C# from the view file with Razor and compiles it; errors throw with their locations.
        private Type Compile(string file, string modelNamespace) {
            var host = new RazorEngineHost(new CSharpRazorCodeLanguage()) {
                DefaultBaseClass = typeof(NancyRazorViewBase).FullName,
                DefaultNamespace = "RazorViews",
                DefaultClassName = "RazorView",
                GeneratedClassContext = new GeneratedClassContext("Execute", "Write", "WriteLiteral"),
            };
            foreach (var name in _configuration.GetDefaultNamespaces().Append(modelNamespace).Where(name => name != null)) host.NamespaceImports.Add(name);
            GeneratorResults code;
            using (var reader = File.OpenText(file)) code = new RazorTemplateEngine(host).GenerateCode(reader, null, null, file);
            if (!code.Success) throw new InvalidOperationException(file + ": " + string.Join("; ", code.ParserErrors.Select(e => e.Location + " " + e.Message)));
            var references = _configuration.GetAssemblyNames()
                .Select(name => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.Load(name))
                .Concat(new[] { typeof(NancyRazorViewBase).Assembly, typeof(NancyContext).Assembly, typeof(Microsoft.CSharp.RuntimeBinder.Binder).Assembly, typeof(Enumerable).Assembly })
                // Like Nancy, views also see the assemblies already loaded into the domain.
                .Concat(AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location)))
                .Select(a => a.Location).Distinct().ToArray();
            using (var provider = new CSharpCodeProvider()) {
                var result = provider.CompileAssemblyFromDom(new CompilerParameters(references) { GenerateInMemory = true }, code.GeneratedCode);
                if (result.Errors.HasErrors) throw new InvalidOperationException(file + ": " + string.Join("; ", result.Errors.Cast<CompilerError>().Where(e => !e.IsWarning)));
                return result.CompiledAssembly.GetType("RazorViews.RazorView");
            }
        }
    }
}
