using System;
using System.Collections.Generic;

namespace Galvotec.Pos.Contracts.MenuBoard;

/// <summary>
/// 带屏播放计划中的一个场景（一块独立排期的可呈现内容）。
/// </summary>
public sealed record MenuBoardScene
{
    /// <summary>
    /// Record equality compares CategoryIds by list reference, not contents, so two scenes with
    /// identical category lists in separate instances are unequal.
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>呈现种类（见 <see cref="SceneKind"/>）。</summary>
    public SceneKind Kind { get; init; }

    /// <summary>场景停留秒数，独立于各活动自身时长。</summary>
    public int DurationSeconds { get; init; } = 15;

    /// <summary>
    /// 菜单行展示模板（见 <see cref="BoardTemplate"/>）。
    /// </summary>
    public BoardTemplate Template { get; init; } = BoardTemplate.Classic;

    /// <summary>
    /// 菜单类：所选分类（空=全部）。
    /// </summary>
    public List<Guid> CategoryIds { get; init; } = new();

    /// <summary>产品类：产品 id。</summary>
    public Guid? ProductId { get; init; }

    /// <summary>媒体类：媒体库条目 id。</summary>
    public string? MediaId { get; init; }

    /// <summary>媒体呈现方式。仅 Media 场景。</summary>
    public MediaFit Fit { get; init; }

    /// <summary>场景的可选标题。</summary>
    public string? Title { get; init; }

    /// <summary>菜单类是否展示图片（默认示图，可按场景关闭）。</summary>
    public bool ShowImages { get; init; } = true;
}

/// <summary>
/// 带屏播放计划：定义一段循环播放的内容场景。某时刻激活哪个播放计划完全由调度
/// （<see cref="MenuBoardScheduleDto"/>）决定；<see cref="Ticker"/> 是播放时各场景下的底部滚动条。
/// </summary>
public sealed record MenuBoardPlaylistDto
{
    /// <summary>
    /// Schedule rules and a schedule's DefaultPlaylistId point at a playlist through this Id.
    /// </summary>
    public Guid Id { get; init; }
    /// <summary>
    /// Defaults to an empty string rather than null, so an omitted name reads as "".
    /// </summary>
    public string Name { get; init; } = "";
    /// <summary>构成该播放计划循环的场景有序列表。</summary>
    public List<MenuBoardScene> Scenes { get; init; } = new();
    /// <summary>底部滚动条文本。</summary>
    public string? Ticker { get; init; }
    /// <summary>
    /// Left unset, this is default(DateTimeOffset), which is 0001-01-01 at zero offset.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; init; }
}

/// <summary>
/// 带屏调度中单条时间规则：把某一段时间映射到一个播放计划。
/// </summary>
public sealed record MenuBoardScheduleRule
{
    /// <summary>本规则生效时激活的播放计划。</summary>
    public Guid PlaylistId { get; init; }

    /// <summary>规则类型（见 <see cref="ScheduleRuleKind"/>）。</summary>
    public ScheduleRuleKind Kind { get; init; }

    /// <summary>
    /// 需要生效的 ISO 星期（1=周一 … 7=周日）。
    /// </summary>
    public List<int> Days { get; init; }

    /// <summary>起始分钟（自 00:00 起算的 0..1439）。</summary>
    public int StartMinute { get; init; }

    /// <summary>终止分钟（0..1439）。</summary>
    public int EndMinute { get; init; }

    /// <summary>日期特例起始日。</summary>
    public DateOnly? From { get; init; }

    /// <summary>日期特例结束日。</summary>
    public DateOnly? To { get; init; }

    /// <summary>备注（如「午间」）。</summary>
    public string? Label { get; init; }
}

/// <summary>
/// 带屏调度表：把时间规则聚合到播放计划。
/// </summary>
public sealed record MenuBoardScheduleDto
{
    /// <summary>
    /// Records compare Rules by list reference, so equal rule contents in different lists do not
    /// make two schedules equal.
    /// </summary>
    public Guid Id { get; init; }
    /// <summary>
    /// Defaults to an empty string rather than null.
    /// </summary>
    public string Name { get; init; } = "";
    /// <summary>无规则命中时激活的兜底播放计划。</summary>
    public Guid? DefaultPlaylistId { get; init; }
    /// <summary>时间表与特例。</summary>
    public List<MenuBoardScheduleRule> Rules { get; init; } = new();
    /// <summary>
    /// Left unset, this is default(DateTimeOffset), the earliest possible value.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; init; }
}
