// Stand-in for the Code Contracts rewriter: Requires<TException> makes the check it would insert.
namespace System.Diagnostics.Contracts;

internal static class Contract {
	public static void Requires<TException>(bool condition) where TException : Exception, new() {
		if (!condition) throw new TException();
	}
}
