/*
 * Completion lists and signature help for C# script code, computed by Roslyn. Each request runs
 * Open, which builds a new C# script project from the current using list and assembly paths and
 * adds the code as a single document. GetCompletion passes that document to Roslyn's completion
 * service. ProvideSignatureHelp searches its syntax tree and semantic model. The two lists are
 * kept as the caller passed them, so changes made through the Add and Remove methods, or by the
 * caller directly, apply from the next request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Completion;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Host.Mef;

namespace CSharpCompletionProvider
{
	/// <summary>C# code completion and signature help on Roslyn, for code taken as a C# script.</summary>
	public class CompletionProvider
	{
		public static IEnumerable<Assembly> DefaultAssemblies { get; } = new[] { typeof(object).Assembly, typeof(Enumerable).Assembly, typeof(Uri).Assembly };
		public static IEnumerable<string> DefaultUsings { get; } = new[] { "System", "System.Collections.Generic", "System.Linq", "System.Text", "System.Threading.Tasks" };
		public static char[] CompletionProviderTriggers { get; } = { '.' };

		/// <summary>
		/// Both lists are stored, not copied, and Open enumerates them on every request, so neither
		/// may be null.
		/// </summary>
		readonly List<string> usings, assemblyPaths;
		/// <summary>
		/// Open builds a new Solution from CurrentSolution but never applies it to the workspace,
		/// so projects do not pile up and every request starts from the same empty solution.
		/// </summary>
		readonly AdhocWorkspace workspace = new AdhocWorkspace(MefHostServices.DefaultHost);

		CompletionProvider(List<string> usings, List<string> assemblyPaths) => (this.usings, this.assemblyPaths) = (usings, assemblyPaths);

		public static CompletionProvider Create(List<string> usings, List<string> assemblyPaths) => new CompletionProvider(usings, assemblyPaths);

		/// <summary>
		/// List.Add keeps duplicates, and List.Remove drops only the first match, so a path or
		/// namespace added twice stays in once after one removal.
		/// </summary>
		public void AddAssembly(string path) => assemblyPaths.Add(path);
		public void RemoveAssembly(string path) => assemblyPaths.Remove(path);
		public void AddUsing(string ns) => usings.Add(ns);
		public void RemoveUsing(string ns) => usings.Remove(ns);

		/// <summary>
		/// Script parsing accepts top-level statements and expressions. The usings are applied to
		/// the whole compilation, so the code does not need its own using directives.
		/// </summary>
		Document Open(string code) => workspace.CurrentSolution.AddProject("script", "script", LanguageNames.CSharp)
			.WithParseOptions(new CSharpParseOptions(kind: SourceCodeKind.Script))
			.WithCompilationOptions(new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary).WithUsings(usings))
			.WithMetadataReferences(assemblyPaths.Select(p => MetadataReference.CreateFromFile(p)))
			.AddDocument("script.csx", code);

		/// <summary>
		/// The position is an offset into the code, and the trigger is treated as the character
		/// just inserted before it.
		/// </summary>
		public async Task<List<string>> GetCompletion(string code, int position, char triggerChar)
		{
			var document = Open(code);
			var completions = await CompletionService.GetService(document)
				.GetCompletionsAsync(document, position, CompletionTrigger.CreateInsertionTrigger(triggerChar));
			// Only display texts are returned, and equal texts are merged. For example, several
			// items that all show as "Write" appear as one entry.
			return completions.ItemsList.Select(i => i.DisplayText).Distinct().ToList();
		}

		/// <summary>
		/// The result is the index of the overload the call binds to, the index of the argument the
		/// position is in, and every candidate overload with its documentation.
		/// </summary>
		public async Task<(int activeSignature, int activeParameter,
			IList<(int startOffset, string label, string documentation, IList<(string label, string documentation)> parameters)> signatures)>
			ProvideSignatureHelp(string code, int position)
		{
			var document = Open(code);
			var model = await document.GetSemanticModelAsync();
			// The token just before the position is used, so a caret right after "(" still finds
			// its list, and Math.Max keeps position 0 in range. In "f(a, b)" with the caret at 2,
			// the open paren at 1 is before 2 and the close paren at 6 is not before 2, so the
			// list is chosen. A close paren that has not been typed yet is marked missing and also
			// counts.
			var list = (await document.GetSyntaxRootAsync()).FindToken(Math.Max(0, position - 1)).Parent.AncestorsAndSelf()
				.OfType<ArgumentListSyntax>().FirstOrDefault(l => l.OpenParenToken.SpanStart < position
					&& (l.CloseParenToken.IsMissing || position <= l.CloseParenToken.SpanStart));
			// For a call, the member group gives every overload of the called name. For any other
			// list owner, the constructors of the type it has are used. No list, or no named type,
			// gives an empty list.
			var overloads = list == null ? new List<IMethodSymbol>() : (list.Parent is InvocationExpressionSyntax invocation
				? model.GetMemberGroup(invocation.Expression).OfType<IMethodSymbol>()
				: (model.GetTypeInfo(list.Parent).Type as INamedTypeSymbol)?.InstanceConstructors ?? Enumerable.Empty<IMethodSymbol>()).ToList();
			// Reads the symbol's XML documentation and returns the trimmed text of the first
			// element with that tag, matched on its name attribute when a name is given. It gives
			// "" when there is no documentation or no such element.
			string Doc(ISymbol symbol, string tag, string name = null)
			{
				var xml = symbol.GetDocumentationCommentXml();
				return string.IsNullOrEmpty(xml) ? "" : XElement.Parse(xml).Elements(tag)
					.FirstOrDefault(e => name == null || (string)e.Attribute("name") == name)?.Value.Trim() ?? "";
			}
			// Every signature carries the same start offset, the open paren's. The lambda only
			// runs when overloads is non-empty, which requires list to be non-null.
			var signatures = overloads.Select(m => (list.OpenParenToken.SpanStart, m.ToDisplayString(), Doc(m, "summary"),
				(IList<(string, string)>)m.Parameters.Select(p => (p.ToDisplayString(), Doc(m, "param", p.Name))).ToList())).ToList();
			// Symbol is null when the call does not resolve to a single method, and IndexOf then
			// gives -1, which Math.Max turns into 0.
			var chosen = list == null ? null : model.GetSymbolInfo(list.Parent).Symbol;
			// The active parameter is the number of commas before the position: in "f(a, b" with
			// the caret after b, one comma gives 1.
			return (Math.Max(0, overloads.IndexOf(chosen as IMethodSymbol)),
				list?.Arguments.GetSeparators().Count(s => s.SpanStart < position) ?? 0, signatures);
		}
	}
}
