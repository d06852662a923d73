// Stand-in for Redemption's MAPITable.ExecSQL: evaluates the SQL over the folder's items.
//   SELECT * | col [, col] FROM FOLDER [WHERE cond] [ORDER BY col [ASC|DESC]] [;]
//   cond: term [AND|OR term]..., NOT term, ( cond ); term: col op value | col IS [NOT] NULL | col [NOT] LIKE 'pattern'
//   op: = <> > >= < <=; value: 'text' (a date in the current culture's form is compared as a date), number,
//   True/False, or another column. A column is an item property (typed or by name, see Props.cs) or a
//   user property. Dates are compared in local time, as the typed properties show them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Redemption
{
	internal class Sql
	{
		/// <summary>
		/// A column can only be a bare identifier here. A double-quoted DASL property name is
		/// accepted as a column by Redemption's ExecSQL, but in this stub it is a syntax error.
		/// There is also no AS alias.
		/// </summary>
		private static readonly Regex tokenRx = new Regex(@"\s*('(?:[^']|'')*'|[A-Za-z_][\w.]*|-?\d+(?:\.\d+)?|<>|>=|<=|[=<>(),*;])\s*");
		private static readonly string[] starColumns = { "EntryID", "MessageClass", "Subject", "CreationTime", "LastModificationTime" };
		private readonly List<string> tokens = new List<string>();
		private int pos;

		private Sql(string text)
		{
			int at = 0;
			for (Match m = tokenRx.Match(text); m.Success && m.Index == at && m.Length > 0; m = m.NextMatch())
			{
				tokens.Add(m.Groups[1].Value);
				at += m.Length;
			}
			if (at < text.Length)
				throw new FormatException("Syntax error in SQL at: " + text.Substring(at));
		}

		internal static ADODB.Recordset Execute(List<IRDOMail> items, string text)
		{
			Sql sql = new Sql(text);
			sql.Expect("SELECT");
			List<string> columns = new List<string>();
			if (sql.Accept("*"))
				columns.AddRange(starColumns);
			else
				do columns.Add(sql.Next()); while (sql.Accept(","));
			sql.Expect("FROM");
			sql.Expect("FOLDER");
			IEnumerable<IRDOMail> rows = items;
			if (sql.Accept("WHERE"))
				rows = rows.Where(sql.Or());
			if (sql.Accept("ORDER"))
			{
				sql.Expect("BY");
				string order = sql.Next();
				bool desc = sql.Accept("DESC");
				if (!desc)
					sql.Accept("ASC");
				Comparer<object> cmp = Comparer<object>.Create((a, b) => a == null ? (b == null ? 0 : -1) : b == null ? 1 : Compare(a, b).Value);
				rows = desc ? rows.OrderByDescending(i => Column(i, order), cmp) : rows.OrderBy(i => Column(i, order), cmp);
			}
			sql.Accept(";");
			sql.End();
			return new ADODB.Recordset(columns.ToArray(), rows.Select(i => columns.Select(c => Column(i, c)).ToArray()).ToList());
		}

		internal static Func<IRDOMail, bool> Condition(string text)
		{
			Sql sql = new Sql(text);
			Func<IRDOMail, bool> where = sql.Or();
			sql.End();
			return where;
		}

		private string Peek() { return pos < tokens.Count ? tokens[pos] : ""; }
		private string Next()
		{
			if (pos >= tokens.Count)
				throw new FormatException("Unexpected end of SQL.");
			return tokens[pos++];
		}
		private bool Accept(string token)
		{
			if (!string.Equals(Peek(), token, StringComparison.OrdinalIgnoreCase))
				return false;
			pos++;
			return true;
		}
		private void Expect(string token)
		{
			if (!Accept(token))
				throw new FormatException("Expected " + token + " in SQL near: " + Peek());
		}
		private void End()
		{
			if (pos < tokens.Count)
				throw new FormatException("Syntax error in SQL near: " + Peek());
		}

		private Func<IRDOMail, bool> Or()
		{
			Func<IRDOMail, bool> a = And();
			while (Accept("OR"))
			{
				Func<IRDOMail, bool> l = a, r = And();
				a = i => l(i) || r(i);
			}
			return a;
		}

		private Func<IRDOMail, bool> And()
		{
			Func<IRDOMail, bool> a = Term();
			while (Accept("AND"))
			{
				Func<IRDOMail, bool> l = a, r = Term();
				a = i => l(i) && r(i);
			}
			return a;
		}

		private Func<IRDOMail, bool> Term()
		{
			if (Accept("NOT"))
			{
				Func<IRDOMail, bool> t = Term();
				return i => !t(i);
			}
			if (Accept("("))
			{
				Func<IRDOMail, bool> c = Or();
				Expect(")");
				return c;
			}
			Func<IRDOMail, object> left = Operand(true);
			if (Accept("IS"))
			{
				bool not = Accept("NOT");
				Expect("NULL");
				return i => (left(i) == null) != not;
			}
			bool notLike = Accept("NOT");
			if (notLike || Accept("LIKE"))
			{
				if (notLike)
					Expect("LIKE");
				Func<IRDOMail, object> p = Operand(false);
				return i =>
				{
					object v = left(i), pattern = p(i);
					if (v == null || pattern == null)
						return false;
					string rx = "^" + Regex.Escape(Convert.ToString(pattern, CultureInfo.InvariantCulture)).Replace("%", ".*").Replace("_", ".") + "$";
					return Regex.IsMatch(Convert.ToString(v, CultureInfo.InvariantCulture), rx, RegexOptions.IgnoreCase | RegexOptions.Singleline) != notLike;
				};
			}
			string op = Next();
			Func<int, bool> test;
			switch (op)
			{
				case "=": test = c => c == 0; break;
				case "<>": test = c => c != 0; break;
				case ">": test = c => c > 0; break;
				case ">=": test = c => c >= 0; break;
				case "<": test = c => c < 0; break;
				case "<=": test = c => c <= 0; break;
				default: throw new FormatException("Unknown operator in SQL: " + op);
			}
			Func<IRDOMail, object> right = Operand(false);
			return i =>
			{
				int? c = Compare(left(i), right(i));
				return c.HasValue && test(c.Value);
			};
		}

		// a column on the left may be any user property; on the right only a known column, so a bare word is an error
		private Func<IRDOMail, object> Operand(bool left)
		{
			string t = Next();
			if (t.StartsWith("'"))
			{
				string s = t.Substring(1, t.Length - 2).Replace("''", "'");
				return i => s;
			}
			if (char.IsDigit(t[0]) || t[0] == '-')
			{
				double d = double.Parse(t, CultureInfo.InvariantCulture);
				return i => d;
			}
			if (t.Equals("True", StringComparison.OrdinalIgnoreCase) || t.Equals("False", StringComparison.OrdinalIgnoreCase))
			{
				bool b = bool.Parse(t);
				return i => b;
			}
			if (!left && !IsColumn(t))
				throw new FormatException("Unknown column or value in SQL: " + t);
			return i => Column(i, t);
		}

		private static bool IsColumn(string name)
		{
			return Props.IsName(name) || typeof(IRDOMail).Assembly.GetTypes().Any(t => typeof(IRDOMail).IsAssignableFrom(t) && Typed(t, name) != null);
		}

		private static PropertyInfo Typed(Type type, string name)
		{
			PropertyInfo p = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
			return p != null && p.GetIndexParameters().Length == 0 ? p : null;
		}

		internal static object Column(IRDOMail item, string name)
		{
			PropertyInfo p = Typed(item.GetType(), name);
			if (p != null)
				return p.GetValue(item, null);
			if (Props.IsName(name))
			{
				object v = item.Get(Props.Key(name));
				return v is DateTime ? ((DateTime)v).ToLocalTime() : v;
			}
			IRDOUserProperty u = item.UserProperties.Find(name, true);
			return u == null ? null : u.Value;
		}

		private static int? Compare(object a, object b)
		{
			if (a == null || b == null)
				return null;
			if (a is DateTime || b is DateTime)
				return ToDate(a).CompareTo(ToDate(b));
			if (a is bool || b is bool)
				return Convert.ToBoolean(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToBoolean(b, CultureInfo.InvariantCulture));
			if (!(a is string) || !(b is string))
				return Convert.ToDouble(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(b, CultureInfo.InvariantCulture));
			return string.Compare((string)a, (string)b, StringComparison.OrdinalIgnoreCase);
		}

		private static DateTime ToDate(object v)
		{
			return v is DateTime ? (DateTime)v : DateTime.Parse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.CurrentCulture);
		}
	}
}
