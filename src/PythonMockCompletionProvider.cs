using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Ed.Eto.TestUI
{
	/// <summary>
	/// A mock of Python code completion, with no parser: Python's keywords and builtins and the identifiers
	/// already in the code that start with the word typed just before the position.
	/// </summary>
	public static class PythonMockCompletionProvider
	{
		static readonly string[] words = ("False None True and as assert async await break class continue def del elif else except finally for"
			+ " from global if import in is lambda nonlocal not or pass raise return try while with yield abs all any bool dict dir"
			+ " enumerate filter float format getattr hasattr input int isinstance len list map max min next object open print range"
			+ " repr reversed round set sorted str sum super tuple type zip").Split(' ');

		public static Func<string, int, char, Task<List<string>>> Create() => (code, position, trigger) =>
		{
			var word = Regex.Match(code.Substring(0, position), @"\w*\z").Value;
			return Task.FromResult(words.Concat(Regex.Matches(code, @"[A-Za-z_]\w*").Cast<Match>().Select(m => m.Value))
				.Where(w => w.StartsWith(word) && w != word).Distinct().OrderBy(w => w, StringComparer.Ordinal).ToList());
		};
	}
}
