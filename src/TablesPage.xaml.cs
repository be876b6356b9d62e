/*
 * Drives the page that lists collection tables, shows the chosen table's rows in a DataGrid, and
 * lets the user edit cells in place through a floating editor placed over the grid. Data moves
 * from the API into _tables, then into _current and _visibleFields when a table opens, then into
 * _rows. ApplyView derives the sorted and filtered _view that the grid binds to. A click, Enter or
 * test hook calls BeginCellEdit, which builds an editor for the field type and records the edit
 * context; Enter, Tab, a pick or focus loss then calls CommitCellAsync, which patches the row on
 * the server, refreshes its cells from the reply and may move on to the next cell. An edit token,
 * bumped on every open and close, lets a late save tell whether its editor is still the current
 * one, while a separate always-visible bar mirrors the grid's inner horizontal scrolling.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using TelveVo.Client.Services;
using TelveVo.Shared;

namespace TelveVo.Client;

public partial class TablesPage : UserControl
{
    /// <summary>
    /// Brief entries for every table in the left list; UpdateTitleAndListCount changes rowCount on
    /// these objects in place.
    /// </summary>
    List<CollectTableBriefDto> _tables = new();
    /// <summary>
    /// Full definition of the open table, or null when none is open; most actions check it before
    /// doing anything.
    /// </summary>
    CollectTableDto? _current;
    /// <summary>
    /// Non-hidden fields ordered by sortOrder. Index i here is Cells[i] in each row and grid column
    /// i + 2, because the submitter and time columns always come first.
    /// </summary>
    List<CollectFieldDto> _visibleFields = new();
    /// <summary>
    /// Every row loaded for the open table, in server order; the empty state and the counts are
    /// based on this list.
    /// </summary>
    List<RowVm> _rows = new();
    /// <summary>
    /// Sorted and filtered copy of _rows that the grid is bound to, so any row index that comes
    /// from the grid refers to this list.
    /// </summary>
    List<RowVm> _view = new();
    /// <summary>
    /// Field key to sort by, or one of the two fixed column labels, or empty for server order.
    /// </summary>
    string _sortKey = "";
    bool _sortDesc;
    /// <summary>
    /// Filtering applies only when both this key and _filterText are non-blank.
    /// </summary>
    string _filterKey = "";
    string _filterText = "";
    /// <summary>
    /// Set while the table list is rebuilt, so the selection change this causes does not reopen the
    /// table.
    /// </summary>
    bool _syncingList;
    const double ListDefaultWidth = 175;
    const double ListCollapsedWidth = 16;
    bool _listCollapsed;
    /// <summary>
    /// Border that wraps the floating editor inside EditorLayer; EditorOpen also checks that it is
    /// still a child there.
    /// </summary>
    Border? _editorHost;
    /// <summary>
    /// True while a cell save waits for the server; any further commit that arrives during that
    /// time is dropped.
    /// </summary>
    bool _committing;
    /// <summary>
    /// Bumped when an editor opens and again when one closes. Each editor captures the value, so a
    /// save that finishes after its editor was replaced sees a different number and leaves the
    /// newer editor alone.
    /// </summary>
    int _editToken;
    /// <summary>
    /// Row and field of the open editor, read by CommitFromEditor when the page-level key hook
    /// commits.
    /// </summary>
    RowVm? _edVm;
    CollectFieldDto? _edField;
    /// <summary>
    /// Reads the open editor's current value. Each editor kind sets its own getter, which returns a
    /// string or, for multiselect, a list of strings.
    /// </summary>
    Func<object?>? _editorValueGetter;
    /// <summary>
    /// Whether Shift+Enter should insert a line break instead of committing; only text fields allow
    /// it.
    /// </summary>
    bool _edMultiline;
    /// <summary>
    /// Scroll viewer whose ScrollChanged event is hooked, kept so that a replaced viewer can be
    /// unhooked.
    /// </summary>
    ScrollViewer? _hookedSv;
    /// <summary>
    /// View row and grid column of the open editor, -1 when none is open; CommitCellAsync copies
    /// them before it awaits.
    /// </summary>
    int _edRow = -1, _edCol = -1;

    public TablesPage()
    {
        InitializeComponent();
        // Registered with handledEventsToo set, so Enter, Tab and Esc reach the editor logic even
        // after the grid or an inner control has marked the key handled.
        AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(OnPagePreviewKeyDown), true);
        // Loads only the first time; later visits go through RefreshOnShowAsync instead.
        Loaded += async (_, _) => { if (_tables.Count == 0) await LoadTablesAsync(); };
    }
    static ObderelApi Api => App.Api;
    void SetStatus(string s) => TxtStatus.Text = s;

    /// <summary>
    /// Reloads the list and reselects the table that was open, or the first table when none was
    /// open (id 0).
    /// </summary>
    public async Task RefreshOnShowAsync() => await LoadTablesAsync(_current?.id ?? 0);

    void BtnCollapseList_Click(object sender, RoutedEventArgs e) => SetListCollapsed(true);
    void BtnExpandList_Click(object sender, RoutedEventArgs e) => SetListCollapsed(false);

    void SetListCollapsed(bool collapsed)
    {
        _listCollapsed = collapsed;
        ListPanel.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        BtnExpandList.Visibility = collapsed ? Visibility.Visible : Visibility.Collapsed;
        // When collapsed the column keeps a 16-unit strip, which leaves room for the expand
        // button.
        ColList.Width = new GridLength(collapsed ? ListCollapsedWidth : ListDefaultWidth);
        // Forces a layout pass so the grid's widths, and with them the bottom scroll bar, follow
        // the new column width at once.
        GridRows.UpdateLayout();
    }

    public bool ListCollapsed => _listCollapsed;
    public void SetListCollapsedForTest(bool collapsed) => SetListCollapsed(collapsed);

    async Task LoadTablesAsync(long keepId = 0)
    {
        SetStatus("加载中…");
        var r = await Api.GetCollectTablesAsync();
        if (!r.Success) { SetStatus("加载失败：" + r.Message); return; }
        _tables = r.Data ?? new();
        var items = _tables.Select(t => new TableItem(t)).ToList();
        // Clearing ItemsSource first makes the list rebuild from the new items.
        LstTables.ItemsSource = null; LstTables.ItemsSource = items;
        SetStatus($"共 {_tables.Count} 张表");
        // A positive keepId selects only that table; if it is gone, nothing is selected and the
        // else branch clears the page. keepId 0 selects the first table.
        var target = keepId > 0 ? items.FirstOrDefault(x => x.T.id == keepId) : items.FirstOrDefault();
        // Setting SelectedItem raises SelectionChanged, which opens the table; nothing here loads
        // rows directly.
        if (target != null) LstTables.SelectedItem = target;
        else { _current = null; _visibleFields = new(); GridRows.ItemsSource = null; GridRows.Columns.Clear(); TxtTableTitle.Text = "（左边选一张表）"; EmptyState.Visibility = Visibility.Collapsed; }
    }

    async void LstTables_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skipped while UpdateTitleAndListCount rebuilds the list and reselects the same table.
        if (_syncingList) return;
        if (LstTables.SelectedItem is not TableItem it) return;
        await OpenTableAsync(it.T.id);
    }

    async Task OpenTableAsync(long id)
    {
        // Any open editor belongs to the old columns, so it is dropped without saving before the
        // grid is rebuilt.
        CloseEditor(commit: false);
        SetStatus("打开表…");
        var r = await Api.GetCollectTableAsync(id);
        if (!r.Success) { SetStatus("打开失败：" + r.Message); return; }
        _current = r.Data!;
        // A null field list counts as empty. The title below uses the server's rowCount until
        // ApplyView replaces it with the loaded count.
        _visibleFields = (_current.fields ?? new()).Where(f => !f.hidden).OrderBy(f => f.sortOrder).ToList();
        TxtTableTitle.Text = _current.name + "　·　" + _visibleFields.Count + " 列　·　" + _current.rowCount + " 行" + (_current.isClosed ? "　[已关闭]" : "");
        // Columns are rebuilt for the new field set before the rows are fetched.
        BuildColumns(_current);
        await LoadRowsAsync();
    }

    async Task LoadRowsAsync()
    {
        if (_current == null) return;
        var r = await Api.GetCollectRowsAsync(_current.id);
        if (!r.Success) { SetStatus("读行失败：" + r.Message); return; }
        // On a failed read the method has already returned, so the rows shown before stay in
        // place; on success the whole list is swapped at once.
        var fresh = new List<RowVm>();
        // A null data list gives no rows; each row's JSON values are mapped onto the current
        // visible fields.
        foreach (var row in r.Data ?? new()) fresh.Add(ToRowVm(row));
        _rows = fresh;
        ApplyView();
        // 布局完成后挂上内部滚动并同步底部横向滚动条
        Dispatcher.BeginInvoke(new Action(() => { HookInnerScroll(); SyncHScroll(); }), System.Windows.Threading.DispatcherPriority.Loaded);
    }
    void ApplyView()
    {
        IEnumerable<RowVm> q = _rows;
        if (!string.IsNullOrWhiteSpace(_filterKey) && !string.IsNullOrWhiteSpace(_filterText))
        {
            var needle = _filterText; var col = ColIndexForKey(_filterKey);
            // Case-insensitive substring match on the cell text. A key with no matching column
            // gives a negative index, and the filter is skipped. Example: needle "ab" keeps a row
            // whose cell reads "xAby".
            if (col >= 0) q = q.Where(v => (CellOf(v, col) ?? "").IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0);
        }
        if (!string.IsNullOrWhiteSpace(_sortKey))
        {
            // -1 and -2 are the submitter and time columns; an unknown key (-9) leaves the order
            // unchanged. Field columns compare cell text by current culture, ignoring case, so
            // numbers sort as text: "10" comes before "9".
            int col = ColIndexForKey(_sortKey);
            if (col == -1) q = _sortDesc ? q.OrderByDescending(v => v.Submitter) : q.OrderBy(v => v.Submitter);
            else if (col == -2) q = _sortDesc ? q.OrderByDescending(v => v.At) : q.OrderBy(v => v.At);
            else if (col >= 0) q = _sortDesc ? q.OrderByDescending(v => CellOf(v, col), StringComparer.CurrentCultureIgnoreCase) : q.OrderBy(v => CellOf(v, col), StringComparer.CurrentCultureIgnoreCase);
        }
        _view = q.ToList();
        // Nulling ItemsSource first forces the grid to rebuild from the new list.
        GridRows.ItemsSource = null; GridRows.ItemsSource = _view;
        // Based on _rows, not _view, so a filter that matches nothing neither shows the empty
        // state nor hides the add-row bar.
        EmptyState.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        AddRowBar.Visibility = _rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        var filtering = !string.IsNullOrWhiteSpace(_filterKey) && !string.IsNullOrWhiteSpace(_filterText);
        // Example: with 12 loaded rows and 3 matching the filter, the text shows 3 out of 12;
        // without a filter it shows only the total.
        TxtRowCount.Text = filtering ? $"显示 {_view.Count} / 共 {_rows.Count} 行" : $"共 {_rows.Count} 行";
        // 表名区 / 左侧表列表选中行的「N 行」要跟真实行数走（前端校对）
        UpdateTitleAndListCount();
        SetStatus("就绪（点格子直接填，改完自动保存）" + (string.IsNullOrWhiteSpace(_sortKey) ? "" : "　·　按「" + SortLabel(_sortKey) + "」" + (_sortDesc ? "降序" : "升序")) + (filtering ? "　·　筛选：" + _filterText : ""));
        // 布局刷完再看滚动范围（新增列/数据变化后宽度才正确）
        Dispatcher.BeginInvoke(new Action(() => { HookInnerScroll(); SyncHScroll(); }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// 左侧表区域里 / 右侧顶部表名里的「N 行」要跟真实行数保持一致。
    /// 这里全程用本地真实行数就地刷，不需要重新拉 API，保证前端校对。
    /// </summary>
    void UpdateTitleAndListCount()
    {
        // Exceptions are swallowed, so a refresh attempted before the controls are ready does
        // nothing.
        try
        {
            if (_current == null) return;
            // Uses the loaded row count, whereas OpenTableAsync's title uses the count the server
            // reported.
            TxtTableTitle.Text = _current.name + "　·　" + _visibleFields.Count + " 列　·　" + _rows.Count + " 行" + (_current.isClosed ? "　[已关闭]" : "");
            // 同步表列表那一格的 rowCount —— 列表的 ItemsSource 是 ToList()，需要替换整个集合才刷新前端显示
            var matching = _tables.FirstOrDefault(x => x.id == _current.id);
            if (matching == null) return;
            // Returns early when the stored count already matches, so the list is rebuilt only
            // when the loaded count differs.
            if (matching.rowCount == _rows.Count) return;
            matching.rowCount = _rows.Count;
            var newList = _tables.Select(x => new TableItem(x)).ToList();
            _syncingList = true;
            try
            {
                LstTables.ItemsSource = null;
                LstTables.ItemsSource = newList;
                // 重选回当前表 —— _syncingList 为真时 SelectionChanged 直接返回，不会重新开表
                var toSelect = newList.FirstOrDefault(x => x.T.id == _current.id);
                if (toSelect != null) LstTables.SelectedItem = toSelect;
            }
            finally { _syncingList = false; }
        }
        catch { /* 万一前端还没渲染出来就别打扰 */ }
    }
    /// <summary>
    /// The two fixed column labels are returned as they are; a field key maps to its display name
    /// and falls back to the key itself.
    /// </summary>
    string SortLabel(string key) => key == "提交人" ? "提交人" : key == "提交时间" ? "提交时间" : (_visibleFields.FirstOrDefault(f => f.key == key)?.name ?? key);
    /// <summary>
    /// Maps a sort or filter key to the index CellOf expects: -1 for submitter, -2 for time, 0 and
    /// up for visible fields, and -9 when no visible field has the key (for example after that
    /// field was hidden).
    /// </summary>
    int ColIndexForKey(string key)
    {
        if (key == "提交人") return -1;
        if (key == "提交时间") return -2;
        for (int i = 0; i < _visibleFields.Count; i++) if (_visibleFields[i].key == key) return i;
        return -9;
    }
    /// <summary>
    /// Returns null for negative or out-of-range indices, which the filter treats as empty text.
    /// </summary>
    static string? CellOf(RowVm v, int fieldIdx) => fieldIdx >= 0 && fieldIdx < v.Cells.Count ? v.Cells[fieldIdx] : null;

    /// <summary>
    /// Submitter and time come straight from the DTO. Cell texts are aligned to _visibleFields, so
    /// rows are rebuilt whenever the set of visible fields changes.
    /// </summary>
    RowVm ToRowVm(CollectRowDto row)
    {
        var vm = new RowVm { RowId = row.id, Submitter = row.submitUserName, At = row.createdAt };
        vm.Cells.Reset(CellTextsFromJson(row.values));
        return vm;
    }
    /// <summary>
    /// One string per visible field, in order; a field whose key is missing from the JSON gets an
    /// empty string. Example: fields [a, b] and values {"b":3} give ["", "3"].
    /// </summary>
    List<string> CellTextsFromJson(string valuesJson)
    {
        var map = ParseValues(valuesJson);
        var list = new List<string>();
        foreach (var f in _visibleFields)
        {
            var text = "";
            if (map.TryGetValue(f.key, out var v)) text = JsonToText(v);
            list.Add(text);
        }
        return list;
    }
    static Dictionary<string, JsonElement> ParseValues(string json)
    {
        // Null input is treated as an empty object. Malformed JSON or a non-object gives an empty
        // map, so every cell shows blank instead of throwing.
        try { return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json ?? "{}") ?? new(); }
        catch { return new(); }
    }
    /// <summary>
    /// Arrays are joined with the same separator the multiselect editor splits on, so ["x","y"]
    /// shows as x、y and reopens with both boxes ticked. Null and missing values show blank; numbers
    /// and booleans show their raw JSON text.
    /// </summary>
    static string JsonToText(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.Array => string.Join("、", v.EnumerateArray().Select(x => x.ToString())),
        JsonValueKind.String => v.GetString() ?? "",
        JsonValueKind.Undefined => "",
        JsonValueKind.Null => "",
        _ => v.ToString()
    };
    /// <summary>
    /// Used after a save to replace a row's cells with the values the server sent back.
    /// </summary>
    void ApplyRowValues(RowVm vm, string valuesJson) => vm.Cells.Reset(CellTextsFromJson(valuesJson));

    void BuildColumns(CollectTableDto? t)
    {
        CloseEditor(commit: false);
        GridRows.Columns.Clear();
        if (t == null) return;
        GridRows.FrozenColumnCount = 0;
        // The two fixed columns always sit at indices 0 and 1, which is why field index equals
        // column index minus 2 throughout the page.
        GridRows.Columns.Add(Col("提交人", nameof(RowVm.Submitter), 84, false));
        GridRows.Columns.Add(Col("提交时间", nameof(RowVm.At), 130, false));
        if (_visibleFields.Count == 0)
        {
            // Placeholder column bound to Cells[0]; CellList returns an empty string for
            // out-of-range indices, so the cell shows blank.
            GridRows.Columns.Add(Col("（所有列都被隐藏了，右键列头可恢复）", "Cells[0]", 320, false));
            GridRows.FrozenColumnCount = 1; return;
        }
        for (int i = 0; i < _visibleFields.Count; i++)
        {
            var f = _visibleFields[i];
            // A stored width is used with a floor of 90; otherwise the type decides. Example:
            // width 60 becomes 90, width 0 on a date field becomes 116, and width 0 on text
            // becomes 140.
            int w = f.width > 0 ? Math.Max(90, f.width) : f.type switch { "number" => 100, "date" => 116, "select" => 110, "user" => 100, "multiselect" => 140, _ => 140 };
            bool wrap = f.type == "text" || f.type == "multiselect";
            // The header marks required fields with *, choice fields with ▾ and dates with 📅. The
            // binding path Cells[i] ties the column to visible field index i.
            GridRows.Columns.Add(Col(f.name + (f.required ? " *" : "") + (f.type is "select" or "multiselect" ? " ▾" : "") + (f.type == "date" ? " 📅" : ""), $"{nameof(RowVm.Cells)}[{i}]", w, wrap));
        }
        // Keeps the first column (submitter) in place while the user scrolls sideways.
        GridRows.FrozenColumnCount = 1;
    }
    /// <summary>
    /// Builds a text column bound to path. Wrapping columns show every line, others cut long text
    /// with an ellipsis, and MinWidth 48 stops a column from being dragged down to nothing.
    /// </summary>
    static DataGridTextColumn Col(string header, string path, int width, bool wrap)
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, wrap ? TextWrapping.Wrap : TextWrapping.NoWrap));
        style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis));
        style.Setters.Add(new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(TextBlock.MarginProperty, new Thickness(0, 4, 0, 4)));
        return new DataGridTextColumn { Header = header, Width = new DataGridLength(width), MinWidth = 48, Binding = new System.Windows.Data.Binding(path), ElementStyle = style };
    }

    /// <summary>
    /// The host reference alone is not enough: the host must still be in EditorLayer, since
    /// CloseEditor removes it from there.
    /// </summary>
    bool EditorOpen => _editorHost != null && EditorLayer.Children.Contains(_editorHost);

    /// <summary>
    /// Opens the floating editor when the left button is released over a value cell. The ClickLog
    /// calls record where the click landed, which cell it hit and whether focus reached the editor.
    /// </summary>
    void GridRows_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var pt = e.GetPosition(this);
        var cell = FindAncestor<DataGridCell>(e.OriginalSource as DependencyObject);
        if (cell == null) { ClickLog("抬起：页内(" + Math.Round(pt.X) + "," + Math.Round(pt.Y) + ") 没命中单元格；链=" + DescribeChain(e.OriginalSource as DependencyObject)); return; }
        var row = FindAncestor<DataGridRow>(cell); if (row == null) { ClickLog("抬起：命中单元格但找不到行"); return; }
        int colIdx = GridRows.Columns.IndexOf(cell.Column);
        if (colIdx < 2) { ClickLog("抬起：行" + row.GetIndex() + " 第 " + colIdx + " 列是只读列（提交人/提交时间）"); return; } // 只读列
        int rowIdx = row.GetIndex();
        // Guarded because a click can land on a column with no field behind it. Example: with no
        // visible fields the placeholder at column 2 gives index 0, which is out of range.
        var fName = (colIdx - 2) < _visibleFields.Count ? _visibleFields[colIdx - 2].name : "(越界)";
        var fType = (colIdx - 2) < _visibleFields.Count ? _visibleFields[colIdx - 2].type : "(越界)";
        ClickLog("抬起：页内(" + Math.Round(pt.X) + "," + Math.Round(pt.Y) + ") 命中 行" + rowIdx + " 列" + colIdx + "「" + fName + "」类型=" + fType + " → 调 BeginCellEdit");
        BeginCellEdit(rowIdx, colIdx);
        ClickLog("抬起：编辑框=" + (EditorOpen ? "已弹出" : "没弹出"));
        LogEditorFocus("抬起后立即：");
        // ApplicationIdle runs after pending input and rendering work, so this second log shows
        // where focus ended up once the grid finished its own handling.
        Dispatcher.BeginInvoke(new Action(() => LogEditorFocus("抬起后 150ms：")), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }
    /// <summary>左键按下时记一笔：确认这一下有没有被 DataGrid 收到。</summary>
    void GridRows_PreviewMouseLeftButtonDown_Log(object sender, MouseButtonEventArgs e)
    {
        var pt = e.GetPosition(this);
        var cell = FindAncestor<DataGridCell>(e.OriginalSource as DependencyObject);
        ClickLog("按下：页内(" + Math.Round(pt.X) + "," + Math.Round(pt.Y) + ") 单元格=" + (cell != null ? "行" + FindAncestor<DataGridRow>(cell)?.GetIndex() : "无") + " 链=" + DescribeChain(e.OriginalSource as DependencyObject));
    }
    /// <summary>双击会把刚打开的编辑框带着鼠标事件一起吃掉，这里明确把双击按掉。</summary>
    void GridRows_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        ClickLog("双击：已吞掉（避免把刚打开的编辑框关掉）");
        e.Handled = true;
    }
    static readonly object LogLock = new();
    /// <summary>
    /// Appends a timestamped line to each log path. Every failure is swallowed, so logging cannot
    /// throw into the UI code.
    /// </summary>
    static void ClickLog(string msg)
    {
        try
        {
            var line = DateTime.Now.ToString("HH:mm:ss.fff") + "  " + msg + Environment.NewLine;
            // 同时写在「共享日志」和「临时目录」两处：一处写失败不影响另一处
            var etc = Environment.GetEnvironmentVariable("TELVEVO_HOME");
            var paths = new List<string>();
            if (!string.IsNullOrWhiteSpace(etc))
            {
                try { paths.Add(Path.Combine(etc!, "logs", "tables-click.log")); } catch { }
            }
            paths.Add(Path.Combine(Path.GetTempPath(), "obderel-tables-click.log"));
            foreach (var p in paths)
            {
                try
                {
                    // 同一个目录下被多个进程抢写时，独立 try/catch 避免一个失败丢掉另一个
                    var dir = Path.GetDirectoryName(p);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    // The static lock only serialises writers inside this process.
                    lock (LogLock)
                    {
                        // 文件超过 256 KB 就清空
                        var fi = new FileInfo(p);
                        if (fi.Exists && fi.Length > 262144) File.WriteAllText(p, "");
                        File.AppendAllText(p, line);
                    }
                }
                catch { /* 某个路径没权限/被占 */ }
            }
        }
        catch { }
    }
    /// <summary>
    /// Lists the element and up to six ancestors as Type#Name joined by arrows, for the click log.
    /// It stops early at the root or when a parent cannot be read.
    /// </summary>
    static string DescribeChain(DependencyObject? node)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; node != null && i < 7; i++)
        {
            var fe = node as FrameworkElement;
            sb.Append(node.GetType().Name);
            if (fe != null && !string.IsNullOrEmpty(fe.Name)) sb.Append('#').Append(fe.Name);
            sb.Append(" <- ");
            try { node = System.Windows.Media.VisualTreeHelper.GetParent(node); } catch { break; }
        }
        return sb.ToString();
    }
    /// <summary>把当前键盘焦点落在哪一层也记下来（确认是不是焦点被 DataGrid 抢走了）。</summary>
    void LogEditorFocus(string tag)
    {
        try
        {
            var foc = Keyboard.FocusedElement as DependencyObject;
            var editorRoot = _editorHost?.Child as DependencyObject;
            bool inside = false;
            if (foc != null && editorRoot != null)
            {
                // Walks at most 12 levels up from the focused element, looking for the editor's
                // root.
                DependencyObject? p = foc;
                for (int i = 0; p != null && i < 12; i++) { if (ReferenceEquals(p, editorRoot)) { inside = true; break; } try { p = System.Windows.Media.VisualTreeHelper.GetParent(p); } catch { break; } }
            }
            ClickLog(tag + " 键盘焦点=" + (foc?.GetType().Name ?? "(无)") + " 在编辑框内=" + inside + (EditorOpen ? " 浮层=开" : " 浮层=关"));
        }
        catch { }
    }
    void GridRows_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While an editor is open, OnPagePreviewKeyDown handles the keys instead.
        if (EditorOpen) return;
        if (e.Key == Key.Enter && _current != null)
        {
            // Enter on a value column (index 2 or higher) of the selected row opens the editor
            // there and marks the key handled, so the grid does not act on that Enter.
            var col = GridRows.CurrentCell.Column == null ? -1 : GridRows.Columns.IndexOf(GridRows.CurrentCell.Column);
            var row = GridRows.SelectedIndex;
            if (col >= 2 && row >= 0) { BeginCellEdit(row, col); e.Handled = true; }
        }
    }

    /// <summary>页面级键盘钩子：编辑框打开时 Enter / Tab / Esc 在这里统一结算，
    /// 不能因为焦点落在 DataGrid 而把提交吞掉。</summary>
    void OnPagePreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Does nothing unless the floating editor is open, so normal grid keys are untouched.
        if (!EditorOpen) return;
        // 输入法处理中的按键，真正按下的键在 ImeProcessedKey 里
        var k = e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
        ClickLog("按键：Key=" + e.Key + (e.Key == Key.ImeProcessed ? "(真键=" + k + ")" : "") + " 修饰=" + Keyboard.Modifiers + " 焦点=" + (Keyboard.FocusedElement?.GetType().Name ?? "(无)"));
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
        // Esc discards the editor without saving.
        if (k == Key.Escape) { ClickLog("按键：Esc → 取消编辑"); CloseEditor(commit: false); e.Handled = true; return; }
        // Left unhandled, so the text box receives the Enter and inserts a line break; it accepts
        // returns only for text fields.
        if (k == Key.Enter && shift && _edMultiline) { ClickLog("按键：Shift+Enter → 格内换行（交给输入框）"); return; }
        if (k == Key.Enter || k == Key.Tab)
        {
            // 输入法开着、格子里还没内容时按回车：先让输入法上屏，再按一次回车才保存
            if (k == Key.Enter && InputMethod.Current != null && InputMethod.Current.ImeState == InputMethodState.On)
            {
                var editor = _editorHost == null ? null : FindChild<TextBox>(_editorHost);
                if (editor != null && editor.Text.Length == 0) { ClickLog("按键：输入法还在拼字、格子里没内容 → 先让输入法上屏（再按一次回车即保存）"); return; }
            }
            bool right = k == Key.Tab; ClickLog("按键：" + (right ? "Tab → 提交并右移" : "Enter → 提交并下移"));
            // Commits through the recorded value getter, so every editor kind is covered. The key
            // is then marked handled, so handlers further along the route that skip handled events
            // do not act on it.
            CommitFromEditor(right);
            e.Handled = true;
        }
    }

    /// <summary>编辑器里按下回车/Tab 时走这里把当前格的值提交。
    /// 不依赖编辑框是 TextBox 类型（日历/单选/多选都各有自己的 _editorValueGetter），
    /// 这里用打开编辑器时记下的闭包直接取值。</summary>
    void CommitFromEditor(bool moveRight)
    {
        // Both the row and the field must have been recorded by BeginCellEdit, or the commit is
        // skipped.
        if (_edVm == null || _edField == null) { ClickLog("提交：没有编辑上下文，忽略"); return; }
        object? v;
        // A getter that throws cancels the commit. A missing getter gives null, which
        // CommitCellAsync saves as an empty string for fields that are not lists.
        try { v = _editorValueGetter?.Invoke(); } catch (Exception ex) { ClickLog("提交：取值失败 " + ex.Message); return; }
        ClickLog("提交：列「" + _edField.name + "」值=「" + (v == null ? "(空)" : v.ToString()) + "」");
        // Not awaited: CommitCellAsync is async void and reports its own errors.
        CommitCellAsync(_edVm, _edField, v, _editToken, moveRight: moveRight);
    }
    /// <summary>
    /// Opens the floating editor for view row rowIdx and grid column colIdx and places it over the
    /// cell's on-screen rectangle.
    /// </summary>
    void BeginCellEdit(int rowIdx, int colIdx)
    {
        // Bounds are checked against _view because the grid shows the sorted and filtered rows.
        if (_current == null || rowIdx < 0 || rowIdx >= _view.Count) return;
        if (colIdx < 2 || (colIdx - 2) >= _visibleFields.Count) return;
        var field = _visibleFields[colIdx - 2];
        var cell = GetCell(rowIdx, colIdx);
        var vm = _view[rowIdx];
        // A row that cannot be realised even after scrolling gives no cell, and nothing opens.
        if (cell == null) return;
        // Closing bumps the token and the increment below bumps it again, so the new editor's
        // token differs from any token an older editor captured.
        CloseEditor(commit: false);
        var token = ++_editToken;
        _edRow = rowIdx; _edCol = colIdx; _edVm = vm; _edField = field;
        _editorValueGetter = null;
        _edMultiline = field.type == "text";
        // The Cells index is the column index minus the two fixed columns.
        var current = vm.Cells[colIdx - 2];
        var editor = BuildEditor(field, current, vm, colIdx, token);
        var host = new Border { Background = Brushes.Transparent, Child = editor };
        // Placed at the origin first, so the host is already in the layer even if the measuring or
        // positioning below throws.
        Canvas.SetLeft(host, 0); Canvas.SetTop(host, 0);
        EditorLayer.Children.Add(host); EditorLayer.Visibility = Visibility.Visible; _editorHost = host;
        try
        {
            editor.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The width is the largest of the cell width, 170 and the editor's own desired width.
            double w = Math.Max(cell.ActualWidth, Math.Max(170, editor.DesiredSize.Width));
            editor.Width = w;
            var p = cell.TranslatePoint(new Point(0, 0), EditorLayer);
            double left = p.X;
            // Keeps a 6-unit margin from the layer's right edge and at least 4 units from its
            // left. Example: a cell at x 800 with width 170 in a 900-wide layer gives 970, which
            // exceeds 894, so left becomes 900 - 170 - 6 = 724.
            if (left + w > EditorLayer.ActualWidth - 6) left = Math.Max(4, EditorLayer.ActualWidth - w - 6);
            // The top is placed 2 units above the cell's top and clamped at 0.
            Canvas.SetLeft(host, left); Canvas.SetTop(host, Math.Max(0, p.Y - 2));
            ClickLog("摆位：格子=(" + Math.Round(p.X) + "," + Math.Round(p.Y) + ") 宽=" + Math.Round(cell.ActualWidth) + " → 编辑框左侧=" + Math.Round(left) + " 宽=" + Math.Round(w));
        }
        catch (Exception ex) { ClickLog("摆位失败：" + ex.Message); }
        // Focus is requested twice: once at Input priority, and again at ApplicationIdle after
        // pending input and layout, in case focus moved away after the first attempt. Each attempt
        // is logged.
        Dispatcher.BeginInvoke(new Action(() => { try { FocusFirst(editor); LogEditorFocus("开框后 Input：") ; } catch { } }), System.Windows.Threading.DispatcherPriority.Input);
        Dispatcher.BeginInvoke(new Action(() => { try { FocusFirst(editor); LogEditorFocus("开框后 120ms："); } catch { } }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }
    /// <summary>
    /// Depth-first. The first focusable Control takes focus and ends its branch; any other element
    /// is asked to take focus and its children are still visited, so a deeper control can end up
    /// holding focus.
    /// </summary>
    static void FocusFirst(DependencyObject root)
    {
        if (root is null) return;
        if (root is Control c && c.Focusable) { c.Focus(); return; }
        if (root is UIElement ue) { ue.Focus(); }
        // Errors while reading the visual tree stop the walk quietly.
        int n; try { n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); } catch { return; }
        for (int i = 0; i < n; i++) { DependencyObject? ch = null; try { ch = System.Windows.Media.VisualTreeHelper.GetChild(root, i); } catch { } if (ch != null) FocusFirst(ch); }
    }

    /// <summary>
    /// Builds the editor inside a rounded accent border and sets _editorValueGetter for it. Select
    /// saves as soon as an option is picked. Multiselect and date save on Enter. The text box saves
    /// on Enter or Tab, and silently when it loses keyboard focus. Every save carries the token
    /// passed in here.
    /// </summary>
    FrameworkElement BuildEditor(CollectFieldDto field, string current, RowVm rowVm, int colIdx, int token)
    {
        var border = new Border { Background = (Brush)FindResource("CardBg"), BorderBrush = (Brush)FindResource("Accent"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(2), Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = .18 } };
        switch (field.type)
        {
            case "select":
            {
                var list = new ListBox { MaxHeight = 260, BorderThickness = new Thickness(0), Background = Brushes.Transparent };
                // With no options the list is empty, and the editor can only be cancelled.
                foreach (var opt in field.options ?? new List<string>())
                {
                    var li = new ListBoxItem { Content = opt, Padding = new Thickness(10, 6, 22, 6), Tag = opt };
                    // Ordinal comparison, so the preselected item must match the cell text
                    // exactly, including case.
                    if (string.Equals(opt, current, StringComparison.Ordinal)) li.IsSelected = true;
                    list.Items.Add(li);
                }
                // The list is at least 170 wide and otherwise follows the field's stored width.
                list.Width = Math.Max(170, field.width);
                _editorValueGetter = () =>
                {
                    // With nothing selected the getter hands back the original text, so a commit
                    // saves the unchanged value.
                    if (list.SelectedItem is ListBoxItem li && li.Tag is string v) return v;
                    return current;
                };
                var hint = new TextBlock { Text = "点一项就填上（Esc 取消）", FontSize = 10.5, Margin = new Thickness(10, 4, 10, 6), Foreground = (Brush)FindResource("TextDim") };
                var panel = new StackPanel();
                panel.Children.Add(list);
                panel.Children.Add(hint);
                border.Child = panel;
                // Picking an item saves right away and, on success, closes the editor and moves
                // down.
                list.SelectionChanged += (_, _) =>
                {
                    if (list.SelectedItem is ListBoxItem li && li.Tag is string v)
                        CommitCellAsync(rowVm, field, v, token, silent: false);
                };
                list.PreviewKeyDown += (s, args) =>
                {
                    if (args.Key == Key.Escape) { CloseEditor(commit: false); args.Handled = true; }
                    else if (args.Key == Key.Enter)
                    {
                        _ = s;
                        if (list.SelectedItem is ListBoxItem li && li.Tag is string v)
                        { CommitCellAsync(rowVm, field, v, token, silent: false); args.Handled = true; }
                    }
                };
                // 让列表本身拿到键盘焦点
                list.Loaded += (_, _) => list.Focus();
                break;
            }
            case "multiselect":
            {
                var panel = new StackPanel { Margin = new Thickness(6) };
                // The current text is split on 、 with blank parts dropped and each part trimmed,
                // matching how JsonToText joins arrays. Example: "a、 b" ticks a and b.
                var selected = new HashSet<string>(current.Split('、', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()));
                foreach (var opt in field.options ?? new List<string>())
                {
                    // The option text is kept in Tag so the getter and the Enter handler can read
                    // it back.
                    var cb = new CheckBox { Content = opt, IsChecked = selected.Contains(opt), Margin = new Thickness(4, 3, 4, 3), Tag = opt, FontSize = 12.5 };
                    panel.Children.Add(cb);
                }
                var hint = new TextBlock { Text = "选好后回车确认（Esc 取消）", FontSize = 10.5, Margin = new Thickness(8, 2, 8, 6), Foreground = (Brush)FindResource("TextDim") };
                var sp = new StackPanel();
                sp.Children.Add(panel);
                sp.Children.Add(hint);
                sp.Width = Math.Max(170, field.width);
                // The value is a list of strings, which CommitCellAsync sends as a list and not as
                // text; no ticks gives an empty list.
                _editorValueGetter = () => panel.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Tag!).ToList();
                border.Child = sp;
                sp.Loaded += (_, _) => sp.Focus();
                sp.PreviewKeyDown += (s, args) =>
                {
                    if (args.Key == Key.Escape) { CloseEditor(commit: false); args.Handled = true; }
                    else if (args.Key == Key.Enter)
                    {
                        _ = s;
                        // Enter saves the ticked options in panel order, which is the option order
                        // and not the order in which they were ticked.
                        var vals = panel.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Tag!).ToList();
                        CommitCellAsync(rowVm, field, vals, token, silent: false);
                        args.Handled = true;
                    }
                };
                break;
            }
            case "date":
            {
                _editorValueGetter = null;
                var dp = new DatePicker { BorderThickness = new Thickness(0), Width = Math.Max(150, field.width), SelectedDateFormat = System.Windows.Controls.DatePickerFormat.Short };
                // Cell text that cannot be parsed leaves the picker empty.
                if (DateTime.TryParse(current, out var d)) dp.SelectedDate = d;
                _editorValueGetter = () =>
                {
                    // Text typed into the picker's box is read directly, since Enter may arrive before the picker parses it.
                    var dtb = FindChild<DatePickerTextBox>(dp);
                    if (dtb != null && string.IsNullOrWhiteSpace(dtb.Text)) return "";
                    // Typed text takes priority over SelectedDate, and both are written back as
                    // yyyy-MM-dd. An emptied text box gives an empty string.
                    if (dtb != null && DateTime.TryParse(dtb.Text, out var td)) return td.ToString("yyyy-MM-dd");
                    return dp.SelectedDate is DateTime dd ? dd.ToString("yyyy-MM-dd") : "";
                };
                border.Child = dp;
                dp.Loaded += (_, _) => dp.Focus();
                dp.PreviewKeyDown += (s, args) =>
                {
                    if (args.Key == Key.Escape) { CloseEditor(commit: false); args.Handled = true; }
                    else if (args.Key == Key.Enter)
                    {
                        _ = s;
                        // This Enter path uses SelectedDate only and saves an empty string when no
                        // date is chosen.
                        var txt = dp.SelectedDate is DateTime dd ? dd.ToString("yyyy-MM-dd") : "";
                        CommitCellAsync(rowVm, field, txt, token, silent: false);
                        args.Handled = true;
                    }
                };
                break;
            }
            default:
            {
                // 文本类型 / 数字 / 用户名 全都是单行框；只有「text」允许多行 + Shift+Enter 换行
                bool multiline = field.type == "text";
                _edMultiline = multiline;
                var tb = new TextBox { Text = current, BorderThickness = new Thickness(0), Background = Brushes.Transparent, FontSize = 13, AcceptsReturn = multiline, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(9, 6, 9, 6), MinWidth = 160 };
                // Multi-line boxes grow up to six lines and scroll after that.
                if (multiline) { tb.MinLines = 1; tb.MaxLines = 6; }
                // ActualWidth is 0 before layout, so this sets 170; BeginCellEdit later sets the
                // width on the outer border.
                tb.Width = Math.Max(170, tb.ActualWidth);
                border.Child = tb;
                _editorValueGetter = () => tb.Text;
                // The caret goes to the end so that typing adds to the existing text.
                tb.Loaded += (_, _) => { tb.Focus(); tb.CaretIndex = tb.Text.Length; ClickLog("编辑器 Loaded：已请求焦点"); };
                // typedAny limits the input log to the first text change.
                bool typedAny = false;
                tb.TextChanged += (_, _) => { if (typedAny) return; typedAny = true; ClickLog("★ 编辑器收到输入：当前文本长度=" + tb.Text.Length + "（说明键盘到了编辑框）"); };
                tb.GotKeyboardFocus += (_, _) => ClickLog("★ 编辑器拿到键盘焦点");
                tb.LostKeyboardFocus += (_, _) => ClickLog("编辑器丢了键盘焦点");
                tb.PreviewKeyDown += (s, e) =>
                {
                    _ = s;
                    bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                    switch (e.Key)
                    {
                        case Key.Enter:
                            if (shift && multiline) return; // 格内换行
                            // Enter and Tab both save, then close the editor and move: down for
                            // Enter, right for Tab.
                            CommitCellAsync(rowVm, field, tb.Text, token, silent: false, moveRight: false);
                            e.Handled = true; break;
                        case Key.Tab:
                            CommitCellAsync(rowVm, field, tb.Text, token, silent: false, moveRight: true);
                            e.Handled = true; break;
                        case Key.Escape:
                            CloseEditor(commit: false); e.Handled = true; break;
                    }
                };
                // Leaving the box saves silently: the editor stays open and no move follows. The
                // EditorOpen check skips the save once the host is no longer in the layer.
                tb.LostKeyboardFocus += (_, _) => { if (EditorOpen) CommitCellAsync(rowVm, field, tb.Text, token, silent: true); };
                break;
            }
        }
        return border;
    }

    /// <summary>
    /// Saves one field of one row through the API. Unless the save is silent, it then closes the
    /// editor (if its token is still current) and moves to the next cell. Only one save runs at a
    /// time; while _committing is set, further calls return at once without saving.
    /// </summary>
    async void CommitCellAsync(RowVm rowVm, CollectFieldDto field, object? value, int token, bool moveRight = false, bool silent = false)
    {
        if (_committing) return;
        _committing = true;
        // Copied before the await, because CloseEditor resets _edRow and _edCol to -1 and the move
        // must use the cell that was being edited.
        int myRow = _edRow, myCol = _edCol;
        try
        {
            var dict = new Dictionary<string, object?>();
            // Lists from multiselect are sent as they are.
            if (value is List<string> list) dict[field.key] = list;
            else if (field.type == "number") { var s = (value as string ?? "").Trim(); decimal n; dict[field.key] = s.Length == 0 ? "" : (decimal.TryParse(s, out n) ? (object)n : s); }
            else dict[field.key] = (value as string ?? "").Trim();
            var r = await Api.PatchCollectRowAsync(rowVm.RowId, dict);
            if (!r.Success)
            {
                SetStatus("没存上：" + r.Message);
                // A failed silent save only sets the status. A visible one also shows the message
                // and drops the editor, if it is still the one that started this save.
                if (!silent) { MessageBox.Show(Window.GetWindow(this), r.Message, "没存上"); CloseEditorIfToken(token, false); }
                return;
            }
            // The row is refreshed from the values the server stored, so any normalisation the
            // server applied shows in the grid.
            ApplyRowValues(rowVm, r.Data!.values);
            SetStatus(silent ? "已自动保存" : "已保存");
            FlashSaved("已保存 ✓");
            if (silent) return;
            // A token mismatch means another editor opened in the meantime; that editor stays
            // open, but the move below still runs.
            CloseEditorIfToken(token, moveRight);
            await MoveAfterCommit(myRow, myCol, moveRight);
        }
        finally { _committing = false; }
    }
    /// <summary>
    /// Picks the next cell and opens its editor. Tab moves right and wraps to the first value
    /// column of the next row; Enter moves down. Example with 3 visible fields (columns 2 to 4):
    /// Tab on row 5 at column 4 gives column 5, which is past the last field, so the target becomes
    /// row 6, column 2.
    /// </summary>
    async Task MoveAfterCommit(int rowIdx, int colIdx, bool moveRight)
    {
        // -1 means no editor was open when the save began, so there is no cell to move from.
        if (rowIdx < 0) return;
        int nextRow = rowIdx, nextCol = colIdx;
        if (moveRight)
        {
            nextCol = colIdx + 1;
            if ((nextCol - 2) >= _visibleFields.Count) { nextCol = 2; nextRow = rowIdx + 1; }
        }
        else nextRow = rowIdx + 1;
        // Also brings a column outside the field list back to the first value column.
        if ((nextCol - 2) >= _visibleFields.Count) nextCol = 2;
        // Moving past the last view row adds a blank row on the server and continues into it; if
        // adding fails, the move stops.
        if (nextRow >= _view.Count)
        {
            var added = await AddRowInternalAsync(selectFirstCell: false);
            if (added == null) return;
            nextRow = _view.IndexOf(added);
            if (nextRow < 0) nextRow = _view.Count - 1;
        }
        SelectCell(nextRow, nextCol);
        // ContextIdle lets the grid finish layout and realise the target row before the editor is
        // placed over it.
        Dispatcher.BeginInvoke(new Action(() => { try { GridRows.UpdateLayout(); BeginCellEdit(nextRow, nextCol); } catch { } }), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    // 关编辑器前记下上一格的位置
    int _edRowLast = -1, _edColLast = -1;
    /// <summary>
    /// Removes the floating editor and clears the edit position. The token is bumped even when
    /// nothing was open, so CloseEditorIfToken treats any editor opened before this call as stale.
    /// </summary>
    void CloseEditor(bool commit, bool moveRight = false)
    {
        _edRowLast = _edRow; _edColLast = _edCol;
        try { if (_editorHost != null) { EditorLayer.Children.Remove(_editorHost); _editorHost = null; } EditorLayer.Visibility = Visibility.Collapsed; } catch { }
        _edRow = -1; _edCol = -1; _editToken++;
    }
    /// <summary>
    /// Closes only if no editor has opened or closed since the token was taken.
    /// </summary>
    void CloseEditorIfToken(int token, bool moveRight) { if (token != _editToken) return; CloseEditor(commit: false, moveRight: moveRight); }

    // ===================== 只选格，不开编辑 =====================
    void SelectCell(int rowIdx, int colIdx)
    {
        // Out-of-range rows are ignored; any other failure, such as a column index past the end,
        // is swallowed.
        try
        {
            if (rowIdx < 0 || rowIdx >= _view.Count) return;
            GridRows.SelectedIndex = rowIdx;
            GridRows.CurrentCell = new DataGridCellInfo(GridRows.Items[rowIdx], GridRows.Columns[colIdx]);
            GridRows.ScrollIntoView(GridRows.Items[rowIdx], GridRows.Columns[colIdx]);
        }
        catch { }
    }
    /// <summary>
    /// Rows may be virtualised, so a missing row container is realised by scrolling to it and
    /// forcing layout. The cells presenter is then found inside the row, applying the template if
    /// needed, and the cell is taken from it by column index. Returns null on any failure.
    /// </summary>
    DataGridCell? GetCell(int rowIdx, int colIdx)
    {
        try
        {
            var container = GridRows.ItemContainerGenerator.ContainerFromIndex(rowIdx) as DataGridRow;
            if (container == null) { GridRows.ScrollIntoView(GridRows.Items[rowIdx]); GridRows.UpdateLayout(); container = GridRows.ItemContainerGenerator.ContainerFromIndex(rowIdx) as DataGridRow; }
            if (container == null) return null;
            var presenter = FindChild<DataGridCellsPresenter>(container);
            if (presenter == null) { container.ApplyTemplate(); presenter = FindChild<DataGridCellsPresenter>(container); }
            return presenter?.ItemContainerGenerator.ContainerFromIndex(colIdx) as DataGridCell;
        }
        catch { return null; }
    }

    async void BtnAddRow_Click(object sender, RoutedEventArgs e)
    {
        CloseEditor(commit: false);
        if (_current == null) { MessageBox.Show(Window.GetWindow(this), "先选一张表"); return; }
        await AddRowInternalAsync(selectFirstCell: true);
    }
    /// <summary>
    /// Creates a blank row on the server, appends it to _rows and refreshes the view. Returns the
    /// new row, or null when no table is open or the call failed (after a message box).
    /// </summary>
    async Task<RowVm?> AddRowInternalAsync(bool selectFirstCell)
    {
        if (_current == null) return null;
        SetStatus("加一行…");
        var r = await Api.AddBlankCollectRowAsync(_current.id);
        if (!r.Success) { SetStatus("加行失败：" + r.Message); MessageBox.Show(Window.GetWindow(this), r.Message, "加行失败"); return null; }
        var vm = ToRowVm(r.Data!);
        _rows.Add(vm);
        // A blank row cannot contain a non-empty filter text, so an active filter is cleared to
        // keep the new row visible. The sort stays, which is why the row's position is looked up
        // afterwards.
        if (!string.IsNullOrWhiteSpace(_filterKey)) { _filterKey = ""; _filterText = ""; }
        ApplyView();
        SetStatus("已加一行，直接填");
        // Deferred until the grid has loaded the new items; with selectFirstCell set, the first
        // value column opens for typing.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                int rowIdx = _view.IndexOf(vm); if (rowIdx < 0) rowIdx = _view.Count - 1;
                GridRows.ScrollIntoView(vm);
                if (selectFirstCell && _visibleFields.Count > 0) { SelectCell(rowIdx, 2); BeginCellEdit(rowIdx, 2); }
            }
            catch { }
        }), System.Windows.Threading.DispatcherPriority.Loaded);
        await Task.Yield(); return vm;
    }

    /// <summary>
    /// Builds a fresh menu on each right-click: a row menu over cells and rows, a column menu over
    /// field headers. The menu is assigned to the grid and opened by hand. The event is marked
    /// handled in every branch, including those where no menu applies.
    /// </summary>
    void GridRows_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (_current == null) { e.Handled = true; return; }
        var src = e.OriginalSource as DependencyObject;
        var header = FindAncestor<DataGridColumnHeader>(src);
        if (header == null)
        {
            var cell = FindAncestor<DataGridCell>(src);
            // Right-clicks between cells still find their row directly.
            var row = cell != null ? FindAncestor<DataGridRow>(cell) : FindAncestor<DataGridRow>(src);
            if (row == null) { e.Handled = true; return; }
            int rowIdx = row.GetIndex();
            // The row index is checked against _view because that is what the grid displays.
            if (rowIdx < 0 || rowIdx >= _view.Count) { e.Handled = true; return; }
            var vm = _view[rowIdx];
            var rowMenu = new ContextMenu();
            var copyItem = new MenuItem { Header = "⧉ 复制这一行" }; copyItem.Click += async (_, _) =>
            {
                // Copy, move and delete all reload every row afterwards instead of changing _rows
                // locally.
                var r = await Api.DuplicateCollectRowAsync(vm.RowId);
                if (!r.Success) { MessageBox.Show(Window.GetWindow(this), r.Message, "复制失败"); return; }
                await ReloadRowsKeepStatusAsync("已复制一行");
            };
            var upItem = new MenuItem { Header = "↑ 上移" }; upItem.Click += async (_, _) => await MoveRowAsync(vm, "up");
            var downItem = new MenuItem { Header = "↓ 下移" }; downItem.Click += async (_, _) => await MoveRowAsync(vm, "down");
            var delItem = new MenuItem { Header = "🗑 删除这一行" }; delItem.Click += async (_, _) =>
            {
                // Deletion asks for confirmation first; anything other than OK cancels it.
                if (MessageBox.Show(Window.GetWindow(this), "删除这一行？（软删，可在库里找回）", "删除行", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
                var r = await Api.RevokeCollectRowAsync(vm.RowId);
                if (!r.Success) { MessageBox.Show(Window.GetWindow(this), r.Message, "删除失败"); return; }
                await ReloadRowsKeepStatusAsync("已删除一行");
            };
            rowMenu.Items.Add(copyItem); rowMenu.Items.Add(upItem); rowMenu.Items.Add(downItem); rowMenu.Items.Add(new Separator()); rowMenu.Items.Add(delItem);
            GridRows.ContextMenu = rowMenu;
            rowMenu.PlacementTarget = row; rowMenu.IsOpen = true;
            e.Handled = true;
            return;
        }
        var column = header.Column;
        int colIdx = GridRows.Columns.IndexOf(column);
        // The two fixed columns and the placeholder column get no menu.
        if (colIdx < 2 || (colIdx - 2) >= _visibleFields.Count) { e.Handled = true; return; }
        var field = _visibleFields[colIdx - 2];
        var menu = new ContextMenu();
        var renameItem = new MenuItem { Header = "✏ 改列名…" }; renameItem.Click += async (_, _) => await RenameFieldAsync(field);
        var insertItem = new MenuItem { Header = "＋ 在右边插入一列…" }; insertItem.Click += async (_, _) => await InsertFieldAsync(field);
        var hideItem = new MenuItem { Header = "🙈 隐藏这一列" }; hideItem.Click += async (_, _) => await HideFieldAsync(field);
        menu.Items.Add(renameItem); menu.Items.Add(insertItem); menu.Items.Add(hideItem); menu.Items.Add(new Separator());
        // Sorting and filtering happen only on this page: they set _sortKey or _filterKey and
        // rebuild the view.
        var upSortItem = new MenuItem { Header = "↑ 按这列升序" }; upSortItem.Click += (_, _) => { _sortKey = field.key; _sortDesc = false; ApplyView(); };
        var downSortItem = new MenuItem { Header = "↓ 按这列降序" }; downSortItem.Click += (_, _) => { _sortKey = field.key; _sortDesc = true; ApplyView(); };
        var filterItem = new MenuItem { Header = "🔍 只看这列包含…" }; filterItem.Click += (_, _) =>
        {
            var v = InputDialog.Show(Window.GetWindow(this), "筛选", "只看「" + field.name + "」里包含这个字的行（空 = 取消筛选）", _filterText);
            // Null means the dialog was cancelled; blank input clears the filter; otherwise the
            // trimmed text filters this column and replaces any filter on another column.
            if (v == null) return;
            if (v.Trim().Length == 0) { _filterKey = ""; _filterText = ""; }
            else { _filterKey = field.key; _filterText = v.Trim(); }
            ApplyView();
        };
        menu.Items.Add(upSortItem); menu.Items.Add(downSortItem); menu.Items.Add(filterItem);
        // The clear entry appears only while a sort or filter is active.
        if (!string.IsNullOrWhiteSpace(_sortKey) || !string.IsNullOrWhiteSpace(_filterKey))
        {
            var clearItem = new MenuItem { Header = "✕ 取消排序/筛选" }; clearItem.Click += (_, _) => { _sortKey = ""; _sortDesc = false; _filterKey = ""; _filterText = ""; ApplyView(); };
            menu.Items.Add(clearItem);
        }
        // Hidden fields are read from the full field list, since _visibleFields leaves them out.
        var hidden = (_current.fields ?? new()).Where(f => f.hidden).ToList();
        if (hidden.Count > 0)
        {
            menu.Items.Add(new Separator());
            var showMenu = new MenuItem { Header = "👁 显示隐藏的列（" + hidden.Count + "）" };
            foreach (var hf in hidden)
            {
                var mi = new MenuItem { Header = hf.name }; var hf2 = hf;
                mi.Click += async (_, _) => await ShowFieldAsync(hf2);
                showMenu.Items.Add(mi);
            }
            menu.Items.Add(showMenu);
        }
        GridRows.ContextMenu = menu; menu.PlacementTarget = header; menu.IsOpen = true;
        e.Handled = true;
    }
    /// <summary>
    /// Reloads the rows, then replaces the status LoadRowsAsync set with the given text and flashes
    /// the saved badge.
    /// </summary>
    async Task ReloadRowsKeepStatusAsync(string status) { await LoadRowsAsync(); SetStatus(status); FlashSaved("已保存 ✓"); }
    /// <summary>
    /// dir is "up" or "down", as sent to the server; a failure shows only in the status bar.
    /// </summary>
    async Task MoveRowAsync(RowVm vm, string dir)
    {
        var r = await Api.MoveCollectRowAsync(vm.RowId, dir);
        if (!r.Success) { SetStatus("没移动：" + r.Message); return; }
        await ReloadRowsKeepStatusAsync("已" + (dir == "up" ? "上移" : "下移"));
    }
    /// <summary>
    /// The new column goes to the right of after. The table is then reopened, so columns and rows
    /// are rebuilt with the new field.
    /// </summary>
    async Task InsertFieldAsync(CollectFieldDto after)
    {
        var dlg = new InsertColumnDialog { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true || dlg.Result == null) return;
        var r = await Api.InsertCollectFieldAsync(_current!.id, dlg.Result.name, dlg.Result.type, dlg.Result.options, after.key);
        if (!r.Success) { MessageBox.Show(Window.GetWindow(this), r.Message, "插入列失败"); return; }
        SetStatus("已插入列：" + r.Data!.name);
        await OpenTableAsync(_current.id);
    }
    /// <summary>
    /// Fades the badge in over 90 ms, holds it until 900 ms and fades it out by 1400 ms.
    /// FillBehavior.Stop drops the animated value at the end, so the badge returns to its
    /// unanimated opacity.
    /// </summary>
    void FlashSaved(string text = "已保存 ✓")
    {
        try
        {
            // 临时改一下文案（默认「已保存」）
            if (SavedFlash.Child is TextBlock tb) tb.Text = text;
            var anim = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames { FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop, Duration = System.TimeSpan.FromMilliseconds(1400) };
            anim.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(1, System.Windows.Media.Animation.KeyTime.FromTimeSpan(System.TimeSpan.FromMilliseconds(90))));
            anim.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(1, System.Windows.Media.Animation.KeyTime.FromTimeSpan(System.TimeSpan.FromMilliseconds(900))));
            anim.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(System.TimeSpan.FromMilliseconds(1400))));
            SavedFlash.BeginAnimation(UIElement.OpacityProperty, anim);
        }
        catch { }
    }
    /// <summary>
    /// Cancel (null) does nothing; otherwise the trimmed name is sent and the table is reopened to
    /// refresh the headers.
    /// </summary>
    async Task RenameFieldAsync(CollectFieldDto field)
    {
        var newName = InputDialog.Show(Window.GetWindow(this), "改列名", "新的列名（最多 24 个字）", field.name);
        if (newName == null) return;
        var r = await Api.PatchCollectFieldAsync(_current!.id, field.key, name: newName.Trim(), hidden: null);
        if (!r.Success) { MessageBox.Show(Window.GetWindow(this), r.Message, "改列名失败"); return; }
        SetStatus("列名已改： " + r.Data!.name);
        await OpenTableAsync(_current.id);
    }
    async Task HideFieldAsync(CollectFieldDto field)
    {
        // At least one visible column must remain; this is checked against the local list before
        // the server is asked.
        if (_visibleFields.Count <= 1) { MessageBox.Show(Window.GetWindow(this), "最后一列不能隐藏（不然表就空了）"); return; }
        var r = await Api.PatchCollectFieldAsync(_current!.id, field.key, name: null, hidden: true);
        if (!r.Success) { MessageBox.Show(Window.GetWindow(this), r.Message, "隐藏失败"); return; }
        SetStatus("已隐藏列： " + field.name);
        await OpenTableAsync(_current.id);
    }
    async Task ShowFieldAsync(CollectFieldDto field)
    {
        // Reverses HideFieldAsync; reopening the table rebuilds the columns in sortOrder.
        var r = await Api.PatchCollectFieldAsync(_current!.id, field.key, name: null, hidden: false);
        if (!r.Success) { MessageBox.Show(Window.GetWindow(this), r.Message, "显示失败"); return; }
        SetStatus("已恢复列： " + field.name);
        await OpenTableAsync(_current.id);
    }

    // ---- 底部常显横向滚动条 ↔ 表内部横向滚动 ----
    // 默认情况下表格的横向滚动条在表底部，做调节的人得先下滑看见底，再拉横。
    // 这里把表的横向滚动条藏起来，挂一根在视口底部的常显滚动条驱动它。
    void GridRows_SizeChanged(object sender, SizeChangedEventArgs e) => SyncHScroll();
    /// <summary>
    /// A user drag on the bottom bar moves the grid's inner viewer; drags are ignored while
    /// SyncHScroll is writing to the bar.
    /// </summary>
    void BarH_Scroll(object sender, System.Windows.Controls.Primitives.ScrollEventArgs e)
    {
        if (_syncingBar) return;
        var sv = FindInnerScrollViewer(GridRows); if (sv == null) return;
        try { sv.ScrollToHorizontalOffset(e.NewValue); } catch { }
    }
    /// <summary>
    /// Subscribes once to the grid's inner ScrollViewer. If a different viewer turns up, it
    /// replaces the old subscription. It runs after layout, since the viewer exists only once the
    /// grid's template is applied.
    /// </summary>
    void HookInnerScroll()
    {
        var sv = FindInnerScrollViewer(GridRows);
        if (sv == null || ReferenceEquals(sv, _hookedSv)) return;
        if (_hookedSv != null) _hookedSv.ScrollChanged -= InnerSv_ScrollChanged;
        _hookedSv = sv;
        sv.ScrollChanged += InnerSv_ScrollChanged;
    }
    /// <summary>
    /// Keeps the bottom bar in step when the grid scrolls by other means, such as ScrollIntoView or
    /// the mouse wheel.
    /// </summary>
    void InnerSv_ScrollChanged(object sender, ScrollChangedEventArgs e) => SyncHScroll();
    bool _syncingBar;
    /// <summary>按内部横向滚动条的范围 / 位置，调节独立控制条的显示、宽高比、定位。</summary>
    public void SyncHScroll()
    {
        var sv = FindInnerScrollViewer(GridRows);
        if (sv == null) { BarH.Visibility = Visibility.Collapsed; return; }
        // A scrollable width of 1 or less counts as nothing to scroll, so rounding slack does not
        // show the bar.
        bool canScroll = sv.ScrollableWidth > 1;
        // 只在真有横向内容时显示控制条
        BarH.Visibility = canScroll ? Visibility.Visible : Visibility.Collapsed;
        if (!canScroll) return;
        // While the flag is set, BarH_Scroll ignores anything raised during these writes.
        _syncingBar = true;
        try
        {
            // Example: ScrollableWidth 400 with ViewportWidth 600 gives Maximum 1000, ViewportSize
            // 600 and LargeChange 480.
            BarH.Minimum = 0; BarH.Maximum = sv.ScrollableWidth + sv.ViewportWidth;
            BarH.ViewportSize = Math.Max(1, sv.ViewportWidth);
            BarH.SmallChange = 24; BarH.LargeChange = Math.Max(24, sv.ViewportWidth * 0.8);
            BarH.Value = sv.HorizontalOffset;
            // 显示时始终保持可用
            BarH.IsEnabled = true;
        }
        finally { _syncingBar = false; }
    }
    /// <summary>把横向滚动拉到最左端。</summary>
    public void ScrollTableToStart()
    {
        try
        {
            // Scrolls to the left end and resyncs the bar; errors are swallowed.
            var sv = FindInnerScrollViewer(GridRows); sv?.ScrollToLeftEnd();
            SyncHScroll();
        }
        catch { }
    }
    /// <summary>
    /// Depth-first search that returns root itself if it is a ScrollViewer, otherwise the first one
    /// found among its descendants, in child order.
    /// </summary>
    static ScrollViewer? FindInnerScrollViewer(DependencyObject root)
    {
        if (root is ScrollViewer sv) return sv;
        int n; try { n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); } catch { return null; }
        for (int i = 0; i < n; i++)
        {
            DependencyObject child; try { child = System.Windows.Media.VisualTreeHelper.GetChild(root, i); } catch { continue; }
            var hit = FindInnerScrollViewer(child); if (hit != null) return hit;
        }
        return null;
    }
    /// <summary>
    /// Walks visual parents upward from node, node included. Returns null at the root or when a
    /// parent cannot be read, for example on a node that is not visual.
    /// </summary>
    static T? FindAncestor<T>(DependencyObject? node) where T : DependencyObject
    {
        while (node != null) { if (node is T hit) return hit; try { node = System.Windows.Media.VisualTreeHelper.GetParent(node); } catch { return null; } }
        return null;
    }
    /// <summary>
    /// Depth-first over descendants, excluding root: each child is tested and then searched before
    /// the next sibling is visited.
    /// </summary>
    static T? FindChild<T>(DependencyObject root) where T : DependencyObject
    {
        int n; try { n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); } catch { return null; }
        for (int i = 0; i < n; i++) { DependencyObject child; try { child = System.Windows.Media.VisualTreeHelper.GetChild(root, i); } catch { continue; } if (child is T hit) return hit; var deep = FindChild<T>(child); if (deep != null) return deep; }
        return null;
    }

    /// <summary>自检用：量一下表格几列实际宽度 / 横向滚动范围 / 控制条是否存在，并按顺序返回报告文本。</summary>
    public string ScrollReport(string tag)
    {
        // Besides building the text, this forces layout and re-hooks and resyncs the bottom scroll
        // bar.
        var sb = new StringBuilder();
        double sumW = 0; int ncol = 0;
        GridRows.UpdateLayout();
        foreach (var c in GridRows.Columns)
        {
            ncol++; sumW += c.ActualWidth;
            sb.Append("  col[").Append(ncol).Append("] ").Append(c.Header).Append(" width=").Append(Math.Round(c.ActualWidth, 1)).AppendLine();
        }
        var sv = FindInnerScrollViewer(GridRows);
        // -1 means no scroll viewer was found.
        double viewport = sv?.ViewportWidth ?? -1, extent = sv?.ExtentWidth ?? -1;
        var head = "[" + tag + "] 页宽=" + Math.Round(ActualWidth) + " cols=" + ncol + " 列宽之和=" + Math.Round(sumW, 1)
            + " ViewportWidth=" + Math.Round(viewport, 1) + " ExtentWidth=" + Math.Round(extent, 1)
            + " 需要横滚=" + (extent > viewport + 1)
            + " 行数=" + _rows.Count + " 表列表宽=" + Math.Round(ColList.ActualWidth, 1);
        // 副作用：表挂上就绪/大小变了时补挂一下
        HookInnerScroll(); SyncHScroll();
        var barLine = "  底部常显滚动条：Visibility=" + BarH.Visibility + " 宽=" + Math.Round(BarH.ActualWidth, 1)
            + " 高=" + Math.Round(BarH.ActualHeight, 1) + " Value=" + Math.Round(BarH.Value, 1)
            + " / Maximum=" + Math.Round(BarH.Maximum, 1) + " Viewport=" + Math.Round(BarH.ViewportSize, 1);
        // 顶栏按钮可见性
        var btnsDump = new StringBuilder();
        bool allIn = true;
        foreach (var b in BarButtons.Children.OfType<Button>())
        {
            // A button counts as visible when its right edge, in page coordinates, lies within the
            // page width plus 1.
            var pos = b.TranslatePoint(new Point(b.ActualWidth, 0), this);
            bool vis = pos.X <= ActualWidth + 1;
            if (!vis) allIn = false;
            btnsDump.Append("  btn[").Append(((b.Content ?? "").ToString())?.Trim()).Append("] 右边界=").Append(Math.Round(pos.X, 1)).Append(vis ? " 可见" : " 被切").AppendLine();
        }
        var btnSummary = "[" + tag + "] 顶栏按钮数=" + BarButtons.Children.OfType<Button>().Count() + " 全部在页内=" + allIn;
        return head + Environment.NewLine + sb + barLine + Environment.NewLine + btnSummary + Environment.NewLine + btnsDump;
    }

    /// <summary>
    /// Out-of-range indices are ignored. A valid index opens the table through SelectionChanged,
    /// which this method does not wait for.
    /// </summary>
    public async Task SelectIndexAsync(int idx)
    {
        if (LstTables.Items.Count == 0) return;
        if (idx >= 0 && idx < LstTables.Items.Count) LstTables.SelectedIndex = idx;
        await Task.Yield();
    }
    /// <summary>
    /// Writes a time-stamped text into the first visible field of the last loaded row straight
    /// through the API, bypassing the editor. It then applies the server's reply to that row and
    /// reports it.
    /// </summary>
    public async Task<string> SelfTestEditAsync()
    {
        if (_current == null || _rows.Count == 0) return "自检：没有表/没有行";
        int rowIdx = _rows.Count - 1;
        if (_visibleFields.Count == 0) return "自检：没有可编辑列";
        var field = _visibleFields[0];
        var vm = _rows[rowIdx];
        var newText = "就地填" + DateTime.Now.ToString("HHmmss");
        var dict = new Dictionary<string, object?> { [field.key] = newText };
        var r = await Api.PatchCollectRowAsync(vm.RowId, dict);
        if (!r.Success) return "自检失败：" + r.Message;
        ApplyRowValues(vm, r.Data!.values);
        return "自检：行 " + vm.RowId + " 的「" + field.name + "」已就地改成 " + newText + "，服务端回读=" + r.Data.values;
    }
    /// <summary>
    /// Follows the real UI path: selects row 0 at column 2, opens the editor, types into its text
    /// box and raises a synthetic Enter, then waits and rereads the rows from the server to see
    /// whether the text arrived.
    /// </summary>
    public async Task<string> SelfTestUiEditAsync()
    {
        if (_current == null || _rows.Count == 0) return "UI自检：没有表/没有行";
        if (_visibleFields.Count == 0) return "UI自检：没有可编辑列";
        SelectCell(0, 2);
        // The delays give the dispatcher time to run the deferred focus and placement work.
        await Task.Delay(120);
        BeginCellEdit(0, 2);
        await Task.Delay(450);
        if (!EditorOpen) return "UI自检失败：点格子后编辑框没出来";
        var tb = FindChild<TextBox>(_editorHost!.Child);
        if (tb == null) return "UI自检失败：编辑框里没有输入控件";
        var newText = "UI自检" + DateTime.Now.ToString("HHmmss");
        tb.Text = newText;
        var src = PresentationSource.FromVisual(tb);
        // Without a presentation source the save is called directly with the current token.
        if (src != null)
        {
            // Raised as a tunnelling PreviewKeyDown, so it travels the route a real Enter key
            // takes.
            var args = new KeyEventArgs(Keyboard.PrimaryDevice, src, Environment.TickCount, Key.Enter) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
            tb.RaiseEvent(args);
        }
        else { CommitCellAsync(_rows[0], _visibleFields[0], newText, _editToken); }
        await Task.Delay(1100);
        var rows = await Api.GetCollectRowsAsync(_current.id);
        var landed = (rows.Data ?? new()).FirstOrDefault(x => x.id == _rows[0].RowId);
        // Success is a plain substring check on the raw values JSON.
        var ok = landed != null && (landed.values ?? "").Contains(newText);
        return ok ? "UI自检通过：点第1行「" + _visibleFields[0].name + "」格子 → 编辑框弹出 → 打字 → 回车 → 服务端回读含「" + newText + "」" : "UI自检未通过：服务端回读=" + (landed?.values ?? "(空)");
    }

    /// <summary>编辑器自检：逐列把输入控件的类型、编辑框是否弹出一次性说清楚</summary>
    public string SelfTestEditors()
    {
        // Opens and closes each visible column's editor on view row 0 in turn. The editor kind is
        // judged by the first control found, with DatePicker checked first because the date editor
        // also contains a text box.
        if (_current == null || _rows.Count == 0) return "编辑器自检：没有表/没有行";
        var sb = new StringBuilder("编辑器自检（第1行逐列点开）：");
        for (int c = 0; c < _visibleFields.Count; c++)
        {
            var f = _visibleFields[c];
            SelectCell(0, c + 2);
            BeginCellEdit(0, c + 2);
            bool opened = EditorOpen;
            string harness = "（没开）";
            if (_editorHost?.Child != null)
            {
                if (FindChild<DatePicker>(_editorHost.Child)!=null) harness="日历";
                else if (FindChild<ListBox>(_editorHost.Child)!=null) harness="选项面板";
                else if (FindChild<CheckBox>(_editorHost.Child)!=null) harness="多选面板";
                else if (FindChild<TextBox>(_editorHost.Child)!=null) harness="输入框";
                else harness="未知控件";
            }
            sb.Append(" ［").Append(f.name).Append('/').Append(f.type).Append(" → ").Append(harness).Append(opened ? " 已弹出" : " 未弹出").Append('］');
            CloseEditor(commit:false);
        }
        return sb.ToString();
    }

    /// <summary>视图自检：排序 / 筛选 / 底部计数对不对。</summary>
    public string SelfTestView()
    {
        // Sorts by the first visible field both ways, then filters on the first character of the
        // first non-blank value ("x" if all are blank) and records the count text. It ends by
        // clearing sort and filter, whatever they were before.
        if (_current == null) return "视图自检：没有表";
        if (_visibleFields.Count == 0) return "视图自检：没有可编辑列";
        var field = _visibleFields[0];
        var sb = new StringBuilder();
        sb.Append("视图自检：共").Append(_rows.Count).Append("行；");
        // 按第一列升序 / 降序各看一眼
        _sortKey = field.key; _sortDesc = false; ApplyView();
        sb.Append("按「").Append(field.name).Append("」升序=").Append(string.Join("|", _view.Select(v => v.Cells[0]))).Append("；");
        _sortDesc = true; ApplyView();
        sb.Append("降序=").Append(string.Join("|", _view.Select(v => v.Cells[0]))).Append("；");
        // 筛选：只看含「第一条非空值第一个字」的行
        var sampleVal = _rows.Select(v => v.Cells[0]).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? "";
        var needle = sampleVal.Length > 0 ? sampleVal.Substring(0, 1) : "x";
        _filterKey = field.key; _filterText = needle; ApplyView();
        sb.Append("筛选含「").Append(needle).Append("」=").Append(_view.Count).Append("行；");
        sb.Append("底部计数文字=「").Append(TxtRowCount.Text).Append("」；");
        // 还原
        _sortKey = ""; _sortDesc = false; _filterKey = ""; _filterText = ""; ApplyView();
        sb.Append("已复位；冻结首列=").Append(GridRows.FrozenColumnCount).Append(" 列");
        return sb.ToString();
    }

    /// <summary>逐格打开编辑器自检专用：把第一个视图格子的编辑弹出来，不落库。</summary>
    public void OpenEditorForTest() { SelectCell(0, 2); BeginCellEdit(0, 2); }
    /// <summary>关掉编辑器（自检用）</summary>
    public void CloseEditorForTest() => CloseEditor(commit: false);
    /// <summary>
    /// Exposes the current editor's root for tests; null when no editor has been built.
    /// </summary>
    public FrameworkElement? DebugEditorVisual => _editorHost?.Child as FrameworkElement;

    /// <summary>
    /// Drops any open editor without saving, then reloads the list and keeps the current table.
    /// </summary>
    async void BtnRefresh_Click(object sender, RoutedEventArgs e) { CloseEditor(commit: false); await LoadTablesAsync(_current?.id ?? 0); }

    /// <summary>
    /// On success the list is reloaded with the new table selected, which opens it.
    /// </summary>
    async void BtnNewTable_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new CreateTableDialog { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true || dlg.Result == null) return;
        SetStatus("建表中…");
        var r = await Api.CreateCollectTableAsync(dlg.Result);
        if (!r.Success) { SetStatus("建表失败：" + r.Message); MessageBox.Show(Window.GetWindow(this), r.Message, "建表失败"); return; }
        await LoadTablesAsync(r.Data!.id);
        MessageBox.Show(Window.GetWindow(this), "建好了：" + r.Data.name + "\n\n下一步：点「＋ 添加第一行」直接填，或点「📣 发接龙」发到群里。", "表格");
    }
    /// <summary>
    /// Lets the user pick a conversation, then asks the server to create a collection card for the
    /// open table there. A picked id of 0 or less counts as no choice.
    /// </summary>
    async void BtnCard_Click(object sender, RoutedEventArgs e)
    {
        CloseEditor(commit: false);
        var owner = Window.GetWindow(this);
        if (_current == null) { MessageBox.Show(owner, "先选一张表"); return; }
        var convs = await Api.GetConversationsAsync();
        if (!convs.Success) { MessageBox.Show(owner, "拿不到群列表：" + convs.Message); return; }
        var picker = new ConversationPicker(convs.Data ?? new(), _current.name) { Owner = owner };
        if (picker.ShowDialog() != true || picker.PickedId <= 0) return;
        SetStatus("发接龙…");
        var r = await Api.SendCollectCardAsync(_current.id, picker.PickedId);
        if (!r.Success) { SetStatus("发接龙失败：" + r.Message); MessageBox.Show(owner, r.Message, "发接龙失败"); return; }
        SetStatus("接龙已建好");
        MessageBox.Show(owner, "接龙已建好（卡号 " + r.Data!.cardId + "）。\n\n这一版还不会自动往群里发卡片消息，下一版接上。", "发接龙");
    }
    /// <summary>
    /// Downloads the table as CSV bytes together with a file name suggested by the server, then
    /// writes them wherever the user chooses.
    /// </summary>
    async void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        CloseEditor(commit: false);
        var owner = Window.GetWindow(this);
        if (_current == null) { MessageBox.Show(owner, "先选一张表"); return; }
        var (ok, msg, data, name) = await Api.DownloadCollectCsvAsync(_current.id);
        if (!ok || data == null) { MessageBox.Show(owner, "导出失败：" + msg); return; }
        var dlg = new Microsoft.Win32.SaveFileDialog { FileName = name, Filter = "CSV 文件|*.csv|所有文件|*.*", DefaultExt = ".csv" };
        if (!dlg.ShowDialog(owner).GetValueOrDefault()) return;
        try { System.IO.File.WriteAllBytes(dlg.FileName, data); SetStatus("已导出：" + dlg.FileName); }
        catch (Exception ex) { MessageBox.Show(owner, "写文件失败：" + ex.Message); }
    }

    /// <summary>
    /// Display wrapper for the table list. Title and Sub are read-only views over the brief and
    /// raise no change notifications, which is why the list is rebuilt when a count changes.
    /// </summary>
    sealed class TableItem
    {
        public CollectTableBriefDto T { get; }
        public TableItem(CollectTableBriefDto t) { T = t; }
        public string Title => T.name;
        public string Sub
        {
            get
            {
                var at = T.updatedAt ?? "";
                // Timestamps of 16 characters or more keep characters 5 to 15, which for a value
                // in yyyy-MM-dd HH:mm style is MM-dd HH:mm; shorter strings are shown whole.
                var shortAt = at.Length >= 16 ? at.Substring(5, 11) : at;
                return T.rowCount + " 行" + (shortAt.Length > 0 ? "　·　" + shortAt : "") + (T.isClosed ? "　·　已关闭" : "");
            }
        }
    }

    /// <summary>
    /// Indexable list of cell texts that grid columns bind to through Cells[i]. Reads outside the
    /// range return an empty string, and writes pad with empty strings up to the index. Changes
    /// raise PropertyChanged for "Item[]", the name WPF bindings use for indexer paths, so every
    /// bound column refreshes.
    /// </summary>
    public sealed class CellList : System.ComponentModel.INotifyPropertyChanged
    {
        readonly List<string> _v = new();
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        public int Count => _v.Count;
        public string this[int i]
        {
            get => i < 0 || i >= _v.Count ? "" : _v[i];
            set
            {
                while (_v.Count <= i) _v.Add("");
                // Null is stored as an empty string, and an unchanged value raises nothing.
                if (_v[i] == (value ?? "")) return;
                _v[i] = value ?? "";
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
            }
        }
        /// <summary>
        /// Replaces all texts at once and raises a single notification.
        /// </summary>
        public void Reset(IEnumerable<string> vals)
        {
            _v.Clear();
            _v.AddRange(vals);
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        }
    }

    /// <summary>
    /// One grid row: the server row id used by every row API call, the submitter and creation time
    /// shown in the fixed columns, and the field texts in Cells.
    /// </summary>
    sealed class RowVm
    {
        public long RowId { get; set; }
        public string Submitter { get; set; } = "";
        public string At { get; set; } = "";
        public CellList Cells { get; } = new();
    }
}
