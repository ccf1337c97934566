/*
 * Plain data types that describe a source database's tables, columns, indexes and foreign-key
 * relations, plus a per-table row-count comparison. Every list is created empty by its constructor
 * and exposed get-only, so callers fill the lists in place and cannot replace them.
 */
using System.Collections.Generic;
using System.Data.OleDb;

namespace SolvaDor.Modules.BaseDatos.Models;

/// <summary>
/// Schema of the Access source database read through OLE DB: tables, columns, indexes and relationships.
/// </summary>
public sealed class DatabaseSchema
{
    public List<TableSchema> Tables { get; } = new();
    public List<RelationSchema> Relations { get; } = new();
}

public sealed class TableSchema
{
    public TableSchema(string name)
    {
        Name = name;
        Columns = new List<ColumnSchema>();
        PrimaryKey = new List<string>();
        Indexes = new List<IndexSchema>();
    }

    public string Name { get; }
    public List<ColumnSchema> Columns { get; }
    /// <summary>
    /// Holds column names as plain strings rather than ColumnSchema entries.
    /// </summary>
    public List<string> PrimaryKey { get; }
    public List<IndexSchema> Indexes { get; }
}

/// <summary>
/// Being a record, two columns with the same name, type and flags compare equal.
/// </summary>
public sealed record ColumnSchema(
    string Name,
    OleDbType Type,
    bool Nullable,
    bool AutoIncrement);

public sealed class IndexSchema
{
    public IndexSchema(string name, bool unique, bool primary)
    {
        Name = name;
        Unique = unique;
        Primary = primary;
        Columns = new List<string>();
    }

    public string Name { get; }
    public bool Unique { get; }
    public bool Primary { get; }
    public List<string> Columns { get; }
}

public sealed class RelationSchema
{
    public RelationSchema(string name, string child, string parent)
    {
        Name = name;
        ChildTable = child;
        ParentTable = parent;
        ChildColumns = new List<string>();
        ParentColumns = new List<string>();
    }

    public string Name { get; }
    public string ChildTable { get; }
    public string ParentTable { get; }
    /// <summary>
    /// Child and parent columns are kept in two separate lists, both empty until filled.
    /// </summary>
    public List<string> ChildColumns { get; }
    public List<string> ParentColumns { get; }
}

/// <summary>
/// Row counts are long on both sides; Result and Details are free text.
/// </summary>
public sealed record ValidationRow(
    string Table,
    long AccessRows,
    long PostgreSqlRows,
    string Result,
    string Details);
