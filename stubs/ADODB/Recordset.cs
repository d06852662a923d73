// Stand-in for the ADODB recordset (Microsoft ActiveX Data Objects) as the Redemption MAPITable.ExecSQL
// returns it: a forward-only set of rows with RecordCount, EOF, MoveNext, Close and Fields by name or index.
using System;
using System.Collections.Generic;

namespace ADODB
{
	public interface _Recordset
	{
		int RecordCount { get; }
		bool EOF { get; }
		void MoveNext();
		void Close();
		Fields Fields { get; }
	}

	public class Recordset : _Recordset
	{
		private readonly string[] names;
		private readonly List<object[]> rows;
		private int position;
		private bool closed;

		/// <summary>
		/// Unlike ADODB, where a recordset is created empty and then opened, this stub takes its
		/// column names and rows in the constructor and starts open on the first row, or at EOF
		/// when rows is empty.
		/// </summary>
		public Recordset(string[] names, List<object[]> rows)
		{
			this.names = names;
			this.rows = rows;
		}

		public int RecordCount { get { CheckOpen(); return rows.Count; } }
		public bool EOF { get { CheckOpen(); return position >= rows.Count; } }
		public Fields Fields { get { CheckOpen(); return new Fields(this); } }

		public void MoveNext()
		{
			if (EOF)
				throw new InvalidOperationException("Either BOF or EOF is True.");
			position++;
		}

		public void Close()
		{
			CheckOpen();
			closed = true;
		}

		private void CheckOpen()
		{
			if (closed)
				throw new InvalidOperationException("Operation is not allowed when the object is closed.");
		}

		internal int Count { get { return names.Length; } }
		internal string Name(int index) { return names[index]; }
		internal object Value(int index)
		{
			if (EOF)
				throw new InvalidOperationException("Either BOF or EOF is True.");
			return rows[position][index];
		}
		internal int IndexOf(string name)
		{
			int i = Array.FindIndex(names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
			if (i < 0)
				throw new IndexOutOfRangeException("Item cannot be found in the collection: " + name);
			return i;
		}
	}

	public class Fields
	{
		private readonly Recordset rs;
		internal Fields(Recordset rs) { this.rs = rs; }
		public int Count { get { return rs.Count; } }
		public Field this[object index]
		{
			get { return new Field(rs, index is string ? rs.IndexOf((string)index) : Convert.ToInt32(index)); }
		}
	}

	public class Field
	{
		private readonly Recordset rs;
		private readonly int index;
		internal Field(Recordset rs, int index)
		{
			if (index < 0 || index >= rs.Count)
				throw new IndexOutOfRangeException("Item cannot be found in the collection: " + index);
			this.rs = rs;
			this.index = index;
		}
		public string Name { get { return rs.Name(index); } }
		public object Value { get { return rs.Value(index); } }
	}
}
