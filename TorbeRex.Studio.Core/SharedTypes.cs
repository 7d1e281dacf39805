/*
 * Shared contracts and enumerations for the studio's analyzer, guide, lake, prediction, privacy,
 * project, query, server and update code. Apart from StepOps, which fixes the string names of
 * query steps, everything here is an interface or enum with no behaviour of its own.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TorbeRex.Studio.Core.Analyzer
{
    /// <summary>Где лежат метрики. TorbeRex пробует их с машины, Сервер — со своего сайта.</summary>
    public interface IMetricsSource
    {
        string Label { get; }
        /// <summary>Чтобы не ходить в сеть, если базы заведомо там нет.</summary>
        bool AsksServer { get; }
        /// <summary>
        /// The token defaults to none, so callers may omit it.
        /// </summary>
        Task<ModelMetrics> ReadAsync(CancellationToken ct = default);
    }
    public enum MetricsOrigin { TorbeRex, Server, File }
}

namespace TorbeRex.Studio.Core.Guide
{
    /// <summary>Как ранжируются записи. Записи и запрос посчитаны заранее.</summary>
    public interface IGuideRanker
    {
        string Name { get; }
        /// <summary>Записи — по убыванию балла, не больше take.</summary>
        IReadOnlyList<(int Index, double Score)> Rank(IReadOnlyDictionary<string, double> query, string queryText,
            IReadOnlySet<int> within, int take);
    }
}

namespace TorbeRex.Studio.Core.Lakes
{
    /// <summary>Куда ляжет результат.</summary>
    public enum LakeMethod { Replace, Append }
    public enum LakeStorageKind { Folder, S3, Azure, Abfss, Gcs }
    /// <summary>Стадии слоёв: сырой, чищеный, витрина.</summary>
    public enum LakeZone { Blue, Yellow, Red }
}

namespace TorbeRex.Studio.Core.Prediction
{
    public enum PaperCode { Appendix, Inline, None }
    public enum SlotKind { Entity, Column, Columns, Measure, Measures, Date, Days, Periods, Grain, Table }
}

namespace TorbeRex.Studio.Core.Privacy
{
    /// <summary>Ищет ПД.</summary>
    public interface IPiiDetector
    {
        /// <summary>
        /// The token defaults to none, so callers may omit it.
        /// </summary>
        Task<IReadOnlyList<PiiSpan>> FindAsync(string text, CancellationToken ct = default);
    }
}

namespace TorbeRex.Studio.Core.Project
{
    public enum ShareKind { Model, Reports, PowerBi, Analytics, Own }
    /// <summary>
    /// Internal, so unlike the other enums here it is visible only inside this assembly.
    /// </summary>
    internal enum TomlTableKind { Implicit, Header, Dotted }
}

namespace TorbeRex.Studio.Core.Queries
{
    public enum DependencyDirection { TopToBottom, BottomToTop, LeftToRight, RightToLeft }
    public enum DependencyKind { Source, Query, Parameter, ConnectionOnly, Function }

    /// <summary>Как поле шага рисуется и как его проверяют.</summary>
    public enum FieldKind { File, Folder, Text, Url, Choice, Sql, Lines }

    public enum QueryLanguage { Sql, M }

    public static class StepOps
    {
        /// <summary>
        /// Declared as const so the names can serve as switch case labels and attribute arguments;
        /// they are compared as plain, case-sensitive strings.
        /// </summary>
        public const string Source = "source", RemoveColumns = "removeColumns", KeepColumns = "keepColumns", Rename = "rename",
            ChangeType = "changeType", Filter = "filter", Sort = "sort", Top = "top", Distinct = "distinct", Replace = "replace",
            Split = "split", AddColumn = "addColumn", GroupBy = "groupBy", Unpivot = "unpivot", Text = "text", Sql = "sql",
            Score = "score", M = "m";
        /// <summary>
        /// Lists each of the 18 constants above exactly once, in declaration order, so a new step
        /// name must be added both as a constant and here to appear in All.
        /// </summary>
        public static readonly string[] All = new[] { Source, RemoveColumns, KeepColumns, Rename, ChangeType, Filter, Sort,
            Top, Distinct, Replace, Split, AddColumn, GroupBy, Unpivot, Text, Sql, Score, M };
    }
}

namespace TorbeRex.Studio.Core.Server
{
    /// <summary>
    /// Unlike the other async members here, the token has no default and must be passed.
    /// </summary>
    public interface ISignInBrowser { Task OpenAsync(string url, CancellationToken ct); }
}

namespace TorbeRex.Studio.Core.Updates
{
    public enum UpdateKind { None, Available, Required, Invalid, Newer, Downgrade, Same }
}
