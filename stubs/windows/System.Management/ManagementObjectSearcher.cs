// Stand-in for WMI in the framework's System.Management, whose ManagementObjectSearcher.Get() throws
// NotImplementedException under Mono. Only the members AutoUpdaterKickStarter calls: a searcher over
// "SELECT ... FROM Win32_Process WHERE <property> LIKE '<pattern>'", answered from the running processes
// in /proc, with the properties ProcessId, ExecutablePath and CommandLine. A process run by Mono reports
// the managed program as its ExecutablePath, as Windows reports the .exe it runs.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
	/// <summary>
	/// Parses the query's FROM class and an optional &lt;property&gt; LIKE '&lt;pattern&gt;'
	/// clause, then builds one property dictionary per numeric /proc folder and keeps those whose
	/// property matches the pattern.
	/// </summary>
	public class ManagementObjectSearcher : IDisposable
	{
		private readonly string query;

		public ManagementObjectSearcher(string queryString)
		{
			query = queryString;
		}

		public ManagementObjectCollection Get()
		{
			var match = Regex.Match(query, @"FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s+LIKE\s+'([^']*)')?", RegexOptions.IgnoreCase);
			if (!match.Success || !match.Groups[1].Value.Equals("Win32_Process", StringComparison.OrdinalIgnoreCase))
			{
				throw new ManagementException("Invalid query");
			}
			// Only % and _ become wildcards here, so WQL's [ ] character ranges are matched
			// literally, and a WHERE clause of any other form leaves this group unmatched, so
			// every process is returned instead of being filtered as WMI would.
			var like = match.Groups[2].Success
				? new Regex("^" + Regex.Escape(match.Groups[3].Value).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase)
				: null;
			var found = new List<ManagementBaseObject>();
			foreach (var dir in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
			{
				var process = ReadProcess(dir);
				if (process != null && (like == null || like.IsMatch(process[match.Groups[2].Value] as string ?? string.Empty)))
				{
					found.Add(process);
				}
			}
			return new ManagementObjectCollection(found);
		}

		public void Dispose()
		{
		}

		private static ManagementObject ReadProcess(string dir)
		{
			try
			{
				var args = File.ReadAllText(Path.Combine(dir, "cmdline")).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
				var exe = ReadLink(Path.Combine(dir, "exe"));
				if (args.Length == 0 || exe == null)
				{
					return null;
				}
				if (Path.GetFileName(exe).StartsWith("mono", StringComparison.Ordinal))
				{
					var program = args.Skip(1).FirstOrDefault(a => !a.StartsWith("-", StringComparison.Ordinal));
					if (program != null)
					{
						exe = Path.Combine(ReadLink(Path.Combine(dir, "cwd")) ?? "/", program);
					}
				}
				var properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
				{
					["ProcessId"] = uint.Parse(Path.GetFileName(dir)),
					["ExecutablePath"] = exe,
					["CommandLine"] = string.Join(" ", args)
				};
				return new ManagementObject(properties);
			}
			catch (IOException)
			{
				return null; // the process ended while it was read
			}
		}

		[DllImport("libc", SetLastError = true)]
		private static extern int readlink(string path, byte[] buffer, int size);

		private static string ReadLink(string path)
		{
			var buffer = new byte[4096];
			var length = readlink(path, buffer, buffer.Length);
			return length < 0 ? null : Encoding.UTF8.GetString(buffer, 0, length);
		}
	}

	public class ManagementException : SystemException
	{
		public ManagementException(string message) : base(message)
		{
		}
	}

	public class ManagementBaseObject
	{
		private readonly IDictionary<string, object> properties;

		internal ManagementBaseObject(IDictionary<string, object> properties)
		{
			this.properties = properties;
		}

		public object this[string propertyName] => properties[propertyName];
	}

	public class ManagementObject : ManagementBaseObject
	{
		internal ManagementObject(IDictionary<string, object> properties) : base(properties)
		{
		}
	}

	public class ManagementObjectCollection : IEnumerable, IDisposable
	{
		private readonly List<ManagementBaseObject> objects;

		internal ManagementObjectCollection(List<ManagementBaseObject> objects)
		{
			this.objects = objects;
		}

		public int Count => objects.Count;

		public ManagementObjectEnumerator GetEnumerator() => new ManagementObjectEnumerator(objects);

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		public void Dispose()
		{
		}

		public class ManagementObjectEnumerator : IEnumerator, IDisposable
		{
			private readonly List<ManagementBaseObject> objects;
			private int index = -1;

			internal ManagementObjectEnumerator(List<ManagementBaseObject> objects)
			{
				this.objects = objects;
			}

			public ManagementBaseObject Current => objects[index];

			object IEnumerator.Current => Current;

			public bool MoveNext() => ++index < objects.Count;

			public void Reset() => index = -1;

			public void Dispose()
			{
			}
		}
	}
}
