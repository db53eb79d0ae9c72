// Stand-ins for the protector that wraps the product: its hidden string table and its start-up hook.
// Their text and code are not part of this source.
using System;
using System.Collections.Generic;
using System.Linq;

namespace StringResources
{
	/// <summary>
	/// Stands for the product's hidden string table. Each id gets an opaque token, made once per process
	/// from a new Guid with the letters g to v in place of its hex digits, so a token never reads as hex.
	/// </summary>
	internal static class StringTable
	{
		private static readonly Dictionary<int, string> Tokens = new Dictionary<int, string>();

		internal static string Get(int id)
		{
			lock (Tokens)
			{
				if (!Tokens.TryGetValue(id, out string token))
				{
					token = new string(Guid.NewGuid().ToString("N").Select(c => (char)('g' + Convert.ToInt32(c.ToString(), 16))).ToArray());
					Tokens[id] = token;
				}
				return token;
			}
		}
	}
}

namespace Utilities
{
	/// <summary>
	/// Stands for the protector's start-up hook; there is nothing to start here.
	/// </summary>
	internal static class Placeholder
	{
		internal static void Initialize()
		{
		}
	}
}
