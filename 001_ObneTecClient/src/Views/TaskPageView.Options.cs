/*
 * Refreshes the option lists of the task page's choice editors and recomputes which fields are
 * visible, enabled and captioned for the current page kind and mode. RefreshRemoteOptionsAsync
 * rebuilds remotely keyed editors from the client configuration, then reloads the local template
 * library when its inputs changed or the cache is stale, and ends by calling RefreshDependencies.
 * RefreshDependencies re-filters lists that depend on a parent field, then calls ApplyModes. The
 * flags _running, _refreshingOptions, _applyingOptions and _refreshingDependencies block re-entry;
 * any RefreshDependencies call made while _applyingOptions is set returns at once. CollectFields
 * and ValueOf read editors back as strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Win32;
using ObneTec.Client.Services;
using ObneTec.Client.Tools;

namespace ObneTec.Client.Views;

public partial class TaskPageView : UserControl
{
    /// <summary>
    /// When force is true, it is passed to GetClientConfigAsync and the template reload is also
    /// forced. Status text goes to _optionsRefreshStatus and the per-editor OptionsStatus blocks.
    /// </summary>
    private async Task RefreshRemoteOptionsAsync(bool force=false)
    {
        // Does nothing while a run is active, a refresh or run confirmation is pending, or the
        // page has no dynamic options, so two refreshes cannot interleave.
        if (_running || _refreshingOptions || _confirmingRun || !HasDynamicOptions) return;
        _refreshingOptions=true; ApplyLabelActionState(); BtnRefreshOptions.IsEnabled=false;
        if (_optionsRefreshStatus!=null) _optionsRefreshStatus.Text="正在刷新本页动态选项…";
        bool failed=false;
        try
        {
            // Only combo or chip editors whose OptionsKey passes IsRemoteOptionsKey are rebuilt
            // from the remote snapshot here.
            var remoteEditors=_editors.Where(e=>(e.ComboBox!=null || e.ChipPanel!=null) && IsRemoteOptionsKey(e.Definition.OptionsKey)).ToArray();
            if (remoteEditors.Length>0)
            {
                bool available=false; BusinessConfiguration content;
                try
                {
                    using var document=await OnlineApi.GetClientConfigAsync(force, CancellationToken.None);
                    // The config counts as available only when the root is an object whose "ok" is
                    // the JSON literal true; "ok":1 or "ok":"true" counts as unavailable.
                    available = document!=null && document.RootElement.ValueKind==JsonValueKind.Object && document.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind==JsonValueKind.True;
                    content=new BusinessConfiguration(available ? document.RootElement : JsonSerializer.SerializeToElement(new object()));
                }
                catch (Exception ex)
                {
                    // On failure an empty JSON object backs the snapshot, so the loop below still
                    // runs and every remote editor is reset.
                    content=new BusinessConfiguration(JsonSerializer.SerializeToElement(new object()));
                    Log("动态选项加载失败："+AppLog.UserMessage(ex,"操作失败，请稍后重试。"));
                }
                // If a run started during the await, the method leaves without touching editors;
                // the finally block still clears the refresh flag.
                if (_running) return;
                failed |= !available;
                if (!available) Log("动态选项加载失败，本页只保留特殊项。");
                _remoteSnapshot=content;
                _applyingOptions=true;
                try
                {
                    foreach(var editor in remoteEditors)
                    {
                        var key=editor.Definition.OptionsKey; var options=ResolveOptions(editor.Definition).ToArray();
                        var previous=GetEditorSelection(editor);
                        // The previous value is offered to OptionDefault only when the user
                        // changed it or it was valid before; otherwise an empty string is passed.
                        bool hadSelection=editor.UserModified || editor.HasValidSelection;
                        var defaultValue=content.OptionDefault(key,hadSelection ? previous : "");
                        if (editor.ComboBox!=null) { editor.ComboBox.ItemsSource=options; editor.ComboBox.SelectedItem=defaultValue; }
                        else if (editor.ChipPanel!=null) RefreshChipPanel(editor, options, defaultValue);
                        // A non-empty earlier choice that is missing from the new list is logged
                        // together with the value it was reset to.
                        if (hadSelection && previous.Length>0 && !options.Contains(previous)) Log($"{editor.Definition.Label}：{(available ? "已删除或停用" : "加载失败，无法确认")}当前选项「{previous}」，已重置默认「{defaultValue}」。");
                        var status=available ? content.OptionStatus(key) : "unavailable_special_only";
                        // HasValidSelection is only ever raised here, never cleared, and only when
                        // the config loaded and the default is one of the options.
                        if (available && options.Contains(defaultValue)) editor.HasValidSelection=true;
                        // Any status not listed, including "unavailable_special_only", shows the
                        // load-failed text.
                        if (editor.OptionsStatus!=null) editor.OptionsStatus.Text=status switch{ "remote"=>$"已加载 · {options.Length} 个选项（含特殊项）", "remote_empty_special_only"=>"配置为空 · 只保留特殊项", "remote_missing_special_only"=>"配置为空（缺少该项）· 只保留特殊项", _=>"加载失败 · 只保留特殊项" };
                    }
                }
                finally { _applyingOptions=false; }
            }
            // Template style editors draw on the local template library rather than on the remote
            // snapshot.
            var templateEditors=_editors.Where(e=>(e.ComboBox!=null || e.ChipPanel!=null) && e.Definition.OptionsKey=="template_styles").ToArray();
            if (templateEditors.Length>0)
            {
                var inputs=NativeTemplateLibrary.OptionsFromFields(CollectFields());
                // Reload when forced, never loaded, marked dirty, inputs differ, or at least 30 s
                // have passed. For example, unchanged inputs loaded 20 s ago reuse the snapshot,
                // while the same inputs after 30 s reload it.
                if (force || _templateSnapshot==null || _templateOptionsDirty || inputs!=_templateOptions || Stopwatch.GetElapsedTime(_templateLoadedAt)>=TimeSpan.FromSeconds(30))
                {
                    // Dirty is set before the awaits, so if loading throws, the catch marks
                    // template editors as failed and the apply block below is skipped.
                    _templateOptionsDirty = true;
                    foreach (var editor in templateEditors)
                        if (editor.OptionsStatus != null) editor.OptionsStatus.Text = "正在读取模板（不调用模型）…";
                    await NativeTemplateRemote.EnsureLocalAsync(Log, CancellationToken.None);
                    var snapshot=await new NativeTemplateLibrary(inputs).LoadAsync(CancellationToken.None);
                    if (_running) return;
                    // Fields are read again after the load; if the template inputs changed
                    // meanwhile, the new snapshot is dropped and stays dirty until the next
                    // refresh.
                    if (inputs!=NativeTemplateLibrary.OptionsFromFields(CollectFields()))
                    {
                        failed=true; _templateOptionsDirty = true;
                        foreach (var editor in templateEditors) if (editor.OptionsStatus!=null) editor.OptionsStatus.Text="加载期间模板路径已变更，请重新刷新；当前不可执行";
                    }
                    else { _templateSnapshot=snapshot; _templateOptions=inputs; _templateLoadedAt=Stopwatch.GetTimestamp(); _templateOptionsDirty=false; }
                }
                if (!_templateOptionsDirty && _templateSnapshot!=null)
                {
                    _applyingOptions=true;
                    try
                    {
                        foreach(var editor in templateEditors)
                        {
                            var options=ResolveOptions(editor.Definition).ToArray();
                            var selection=GetEditorSelection(editor);
                            // A selection that is no longer executable falls back to "自动匹配（按产品名）".
                            var selected=options.Contains(selection) ? selection : "自动匹配（按产品名）";
                            if (editor.ComboBox!=null) { editor.ComboBox.ItemsSource=options; editor.ComboBox.SelectedItem=selected; }
                            else if (editor.ChipPanel!=null) RefreshChipPanel(editor, options, selected);
                            if (selection.Length>0 && !options.Contains(selection)) Log("风格模板「"+selection+"」已不可执行，已重置为自动匹配。");
                            // Counts styles whose status is not executable, which are the styles
                            // reported as missing parameters.
                            var unusableStyles=_templateSnapshot.StyleStatuses.Count(status=>!status.IsExecutable);
                            if (editor.OptionsStatus!=null)
                            {
                                editor.OptionsStatus.Text="本地模板：可执行风格 "+_templateSnapshot.Styles.Count+"；主图 "+_templateSnapshot.ExecutableMainCount+"；详情 "+_templateSnapshot.ExecutableDetailCount+"；缺参风格 "+unusableStyles+"。"+(_templateSnapshot.IsUsable ? "" : " 无可执行模板，当前不可执行。")+(_templateSnapshot.ErrorMessages.Count>0 ? " 存在资源缺口 / 加载错误，详见日志。" : "")+" 来源："+_templateSnapshot.Source;
                                // The tooltip lists each non-executable style with its message,
                                // followed by every load error.
                                editor.OptionsStatus.ToolTip=string.Join(Environment.NewLine, _templateSnapshot.StyleStatuses.Where(status=>!status.IsExecutable).Select(status=>status.Style+"："+status.Message).Concat(_templateSnapshot.ErrorMessages));
                            }
                        }
                    }
                    finally { _applyingOptions=false; }
                    // The refresh is reported as failed when the snapshot is unusable or any load
                    // error occurred, even if the lists were applied.
                    failed |= !_templateSnapshot.IsUsable || _templateSnapshot.ErrorMessages.Count>0;
                    foreach(var error in _templateSnapshot.ErrorMessages) Log("本地模板："+error);
                }
            }
            // Runs after _applyingOptions is cleared, so dependent lists are rebuilt against the
            // newly chosen parent values.
            RefreshDependencies();
            if (_optionsRefreshStatus!=null) _optionsRefreshStatus.Text=failed ? "刷新有失败 / 不可执行项，请查看选项状态及日志。" : "本页动态选项已刷新；空配置状态见各选项。";
        }
        catch(Exception ex) { if (_optionsRefreshStatus!=null) _optionsRefreshStatus.Text="动态选项刷新失败："+ex.Message; if (_templateOptionsDirty) foreach(var editor in _editors.Where(e=>e.Definition.OptionsKey=="template_styles")) if (editor.OptionsStatus!=null) editor.OptionsStatus.Text="本地模板加载失败；当前不可执行，请刷新后重试。"; Log("动态选项刷新失败："+ex.Message); }
        finally { _refreshingOptions=false; BtnRefreshOptions.IsEnabled=!_running; ApplyLabelActionState(); }
    }

    /// <summary>
    /// Forces a full reload. The button is disabled here and in the refresh itself, and is
    /// re-enabled only if no run is active.
    /// </summary>
    private async void BtnRefreshOptions_Click(object sender, RoutedEventArgs e)
    {
        if (_running || _refreshingOptions) return;
        BtnRefreshOptions.IsEnabled = false;
        try { await RefreshRemoteOptionsAsync(true); }
        finally { BtnRefreshOptions.IsEnabled = !_running; }
    }

    /// <summary>
    /// Rebuilds lists for editors that have no OptionsKey but name a parent field in
    /// OptionsDependsOn, keeping each selection valid.
    /// </summary>
    private void RefreshDependencies()
    {
        if (_running || _applyingOptions || _refreshingDependencies) return;
        _refreshingDependencies=true;
        try
        {
            foreach(var editor in _editors)
            {
                var dependency=editor.Definition.OptionsDependsOn;
                if (editor.Definition.OptionsKey.Length>0 || string.IsNullOrWhiteSpace(dependency) || (editor.ComboBox==null && editor.ChipPanel==null)) continue;
                var parentValue=ValueOf(dependency);
                // The list comes from OptionsByValue under the parent's current value, else the
                // base Options. For example, a parent value with a mapping yields that mapped
                // array.
                var options=editor.Definition.OptionsByValue.TryGetValue(parentValue,out var mapped) ? mapped : editor.Definition.Options;
                if (editor.ComboBox!=null)
                {
                    // Outside label_design the ItemsSource is always reassigned. In label_design
                    // it is replaced only when the array instance differs, keeping the current
                    // choice except for "规格数量", which resets to the first option.
                    if (_uiKind != "label_design") editor.ComboBox.ItemsSource=options;
                    else if (!ReferenceEquals(editor.ComboBox.ItemsSource, options))
                    { var current=editor.ComboBox.SelectedItem as string ?? ""; editor.ComboBox.ItemsSource=options; editor.ComboBox.SelectedItem=editor.Definition.Label=="规格数量" ? options.FirstOrDefault() : options.Contains(current) ? current : options.FirstOrDefault(); }
                    // An empty list clears the selection; a selection not found in a non-empty
                    // list snaps to the first option.
                    if (options.Length==0) editor.ComboBox.SelectedItem=null;
                    else if (!options.Contains(editor.ComboBox.SelectedItem as string ?? "")) editor.ComboBox.SelectedItem=options[0];
                }
                else if (editor.ChipPanel!=null && !((Panel)editor.ChipPanel).Children.OfType<RadioButton>().Select(r=>r.Content as string ?? "").ToArray().SequenceEqual(options))
                {
                    // Chip panels are rebuilt only when their radio button texts differ from the
                    // options in content or order.
                    var selected=GetChipSelection(editor.ChipPanel) ?? "";
                    string replacement=editor.Definition.Label=="规格数量" ? options.FirstOrDefault() ?? "" : options.Contains(selected) ? selected : options.FirstOrDefault() ?? "";
                    RefreshChipPanel(editor, options, replacement);
                }
            }
            // ApplyModes runs inside the guard, so value changes it makes cannot re-enter this
            // method.
            ApplyModes();
            if (_uiKind=="label_design") RefreshLabelCapacities();
        }
        finally { _refreshingDependencies=false; }
    }

    /// <summary>
    /// Sets enabled state, visibility and captions of every editor from the current mode and
    /// _uiKind, then applies the V1 layouts and the prompt_gen duration lock.
    /// </summary>
    private void ApplyModes()
    {
        // A fixed mode wins; otherwise the mode is read from "模式" on fakeimg pages and from "处理模式"
        // elsewhere.
        var mode = _fixedMode ?? (_uiKind=="fakeimg" ? ValueOf("模式") : ValueOf("处理模式"));
        foreach(var e in _editors)
        {
            if (_v1Hidden.Contains(e.Definition.Label))
            {
                ApplyHiddenState(e.Definition.Label);
                continue;
            }
            // With a fixed mode, the mode selector itself (its label differs per page kind) is
            // fully hidden.
            if (_fixedMode != null && e.Definition.Label == (_uiKind=="fakeimg" ? "模式" : _uiKind=="prompt_opt" ? "优化模式" : "处理模式"))
            {
                e.Container.Visibility = Visibility.Collapsed;
                e.Label.Visibility = Visibility.Collapsed;
                if (e.Hint != null) e.Hint.Visibility = Visibility.Collapsed;
                continue;
            }
            // ok drives IsEnabled. span keeps the label and hint visible for a disabled field in
            // fixed mode, so its hint can explain the fixed behaviour.
            bool ok = true, span = false;
            if (_uiKind=="fakeimg" && e.Definition.Label=="参考图路径") ok = !mode.Contains("痛点", StringComparison.OrdinalIgnoreCase) && mode != "pain";
            if (_uiKind == "fakeimg" && (e.Definition.Label=="数量" || e.Definition.Label=="尺寸"))
            {
                // Count and size are editable only in "variant" or "pain" mode; otherwise the hint
                // states the automatic behaviour.
                ok = mode=="variant" || mode=="pain";
                span = !ok;
                if (e.Hint != null) e.Hint.Text = e.Definition.Label=="尺寸" ? (!ok ? "自动按爆款原图比例出图（不可改）" : e.Definition.Placeholder ?? "") : (!ok ? "固定出 1 张（无需设置）" : e.Definition.Placeholder ?? "");
            }
            if (_uiKind == "detail_replace" && (e.Definition.Label=="新产品图路径" || e.Definition.Label=="品牌名" || e.Definition.Label=="提示词" || e.Definition.Label=="随机发货" || e.Definition.Label=="产品图B路径"))
                ok = mode != "仅复制全部";
            if (_uiKind == "detail_replace" && e.Definition.Label=="产品图B路径")
            {
                // Product image B appears only when enabled and random delivery reads "开". The
                // continue skips the shared enabling logic below.
                bool showB=ok && ValueOf("随机发货")=="开";
                e.Container.Visibility=showB?Visibility.Visible:Visibility.Collapsed;
                e.Label.Visibility=showB?Visibility.Visible:Visibility.Collapsed;
                if (e.CompactWrapper!=null) e.CompactWrapper.Visibility=showB?Visibility.Visible:Visibility.Collapsed;
                if (e.Hint!=null) e.Hint.Visibility=showB?Visibility.Visible:Visibility.Collapsed;
                if (e.OptionsStatus!=null) e.OptionsStatus.Visibility=showB?Visibility.Visible:Visibility.Collapsed;
                continue;
            }
            if (_uiKind=="label_design")
            {
                var label=e.Definition.Label;
                // In label_design the mode picks an allow-list of labels; "处理模式" is always
                // allowed.
                ok = label=="处理模式" || mode switch {
                    "手动上传标签" => label=="老瓶或标签路径" || label=="新瓶路径" || label=="规格模式" || label=="规格数量" || label=="规格多行" || label=="保存位置",
                    "瓶子优化" => label=="老瓶或标签路径" || label=="参考瓶型图路径" || label=="是否模仿参考瓶颜色" || label=="保存位置",
                    _ => label!="参考瓶型图路径" && label!="是否模仿参考瓶颜色" && label!="动作"
                };
                // 参考度仅在「AI生成标签 + 自定义相似度（用参考度）」下出现。
                var creativeFusion=mode=="AI生成标签" && ValueOf("版本策略")=="自定义相似度（用参考度）";
                // The reference-degree editor keeps its label hidden; only its hint follows the
                // creative-fusion condition.
                if (label=="参考度")
                {
                    ok = creativeFusion;
                    e.Label.Visibility=Visibility.Collapsed;
                    if (e.Hint!=null) e.Hint.Visibility = creativeFusion ? Visibility.Visible : Visibility.Collapsed;
                }
                // 标签上传控件调整：老瓶或标签路径 / 新瓶路径文案随模式变化
                if (label=="老瓶或标签路径") SetLabelCaption(e.Label, mode=="手动上传标签" ? "标签文件*：" : mode=="瓶子优化" ? "瓶型图（原图）*：" : "产品透明图/标签图*：", true);
                // The new-bottle caption changes with the mode, and the flag passed is true only
                // for manual label upload.
                if (label=="新瓶路径") SetLabelCaption(e.Label, mode=="手动上传标签" ? "瓶子图片*：" : "贴瓶图上传（可选）：", mode=="手动上传标签");
                if (label=="参考瓶型图路径") SetLabelCaption(e.Label, "参考瓶型图（效果参考）*：", true);
                if (label=="产品名称") SetLabelCaption(e.Label, "产品名称*：", true);
                if (label=="规格多行") SetLabelCaption(e.Label, "规格：", false);
            }
            // "动作" is always disabled on label_design pages.
            if (_uiKind=="label_design" && e.Definition.Label=="动作") ok=false;
            e.Container.IsEnabled=ok;
            // Checkbox editors never show a separate label; other labels are dimmed to 0.45 when
            // disabled.
            if (e.CheckBox != null) e.Label.Visibility = Visibility.Collapsed;
            else e.Label.Opacity=ok?1:.45;
            // With a fixed mode, disabled fields are collapsed instead of dimmed.
            if (_fixedMode != null)
            {
                e.Container.Visibility=ok?Visibility.Visible:Visibility.Collapsed;
                if (e.CompactWrapper!=null) e.CompactWrapper.Visibility=ok?Visibility.Visible:Visibility.Collapsed;
                e.Label.Visibility=(ok || span) && e.CheckBox==null ? Visibility.Visible : Visibility.Collapsed;
                e.Label.Opacity=ok?1:.45;
                if (e.Hint!=null) e.Hint.Visibility=ok || span ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        // 参考度行显隐
        var creativeRow = mode == "AI生成标签" && ValueOf("版本策略") == "自定义相似度（用参考度）";
        // The row mirrors the creative condition for both visibility and enabled state.
        if (_refDegreeRow != null) { _refDegreeRow.Visibility = creativeRow ? Visibility.Visible : Visibility.Collapsed; _refDegreeRow.IsEnabled = creativeRow; }
        if (_fakeV1Ready) ApplyFakeImageV1Visibility();
        if (_detailV1Ready)
        {
            // V1 detail layouts hide every hint and status line before applying their own form.
            foreach (var editor in _editors)
            {
                if (editor.Hint != null) editor.Hint.Visibility = Visibility.Collapsed;
                if (editor.OptionsStatus != null) editor.OptionsStatus.Visibility = Visibility.Collapsed;
            }
            ApplyDetailReplaceV1ModeCombo();
            SyncRandomDeliveryState();
        }

        if (_detailDesignV1Ready)
        {
            foreach (var editor in _editors)
            {
                if (editor.Hint != null) editor.Hint.Visibility = Visibility.Collapsed;
                if (editor.OptionsStatus != null) editor.OptionsStatus.Visibility = Visibility.Collapsed;
            }
            ApplyDetailDesignV1Form();
            SyncRandomDeliveryState();
        }

        if (_uiKind=="prompt_gen")
        {
            // 选「10秒强广告专用」时时长锁定为 10 秒。
            var durEd = _editors.FirstOrDefault(e => e.Definition.Label == "时长");
            if (durEd != null)
            {
                // "10秒强广告专用" restricts the duration list to "10秒" and disables the editor; other
                // formulas restore the defined list, falling back to the default for an invalid
                // choice.
                bool ultra10 = ValueOf("爆款公式") == "10秒强广告专用";
                var durOpts = ultra10 ? new[] { "10秒" } : durEd.Definition.Options;
                var curDur = GetEditorSelection(durEd);
                var useDur = ultra10 ? "10秒" : (durOpts.Contains(curDur) ? curDur : durEd.Definition.Default);
                if (durEd.ComboBox != null)
                {
                    // ItemsSource is replaced only when the items differ, so an unchanged list is
                    // not rebuilt.
                    if (!durEd.ComboBox.Items.Cast<string>().SequenceEqual(durOpts)) durEd.ComboBox.ItemsSource = durOpts;
                    durEd.ComboBox.SelectedItem = useDur;
                }
                else if (durEd.ChipPanel != null)
                    RefreshChipPanel(durEd, durOpts, useDur);
                durEd.Container.IsEnabled = !ultra10;
                durEd.Label.Opacity = ultra10 ? 0.65 : 1;
                durEd.Control.ToolTip = ultra10 ? "10秒强广告专用已锁定10秒；选择其他公式后可选20–60秒。" : null;
            }
        }
    }

    /// <summary>
    /// Builds the label-to-value map for the task. Keys are case-insensitive, so two editors whose
    /// labels differ only in case make ToDictionary throw.
    /// </summary>
    private Dictionary<string,string> CollectFields()
    {
        if (_uiKind != "label_design")
        {
            // Includes active fields and mode fields, plus the model path on whitebg and wmrm
            // pages and the selection area on wmrm pages, even when inactive.
            var data = _editors.Where(e => IsFieldActive(e) || IsModeField(e.Definition) ||
                (_uiKind is "whitebg" or "wmrm" && e.Definition.Label == "模型路径") ||
                (_uiKind is "wmrm" && e.Definition.Label == "框选区域"))
                .ToDictionary(e => e.Definition.Label, e => ValueOf(e.Definition.Label), StringComparer.OrdinalIgnoreCase);
            // On detail_replace pages the mode comes from the fixed mode, then _detailCurrentMode,
            // then the editor.
            if (_uiKind == "detail_replace") data["处理模式"] = _fixedMode ?? _detailCurrentMode ?? ValueOf("处理模式");
            return data;
        }
        // Label capacities are synced before the values are read.
        SyncLabelCapacities();
        var d = _editors.Where(e => IsFieldActive(e) || e.Definition.Label=="处理模式").ToDictionary(e => e.Definition.Label, e => ValueOf(e.Definition.Label), StringComparer.OrdinalIgnoreCase);
        d["动作"]=ValueOf("动作");
        // Manual upload sends the uploaded label as the chosen path. AI generation adds the chosen
        // draft's capacity from _candidateCapacities, looked up with surrounding quotes trimmed.
        if (ValueOf("处理模式")=="手动上传标签")
            d["已选标签路径"]=ValueOf("老瓶或标签路径");
        else if (ValueOf("处理模式")=="AI生成标签" && _candidateCapacities.TryGetValue(ValueOf("已选标签路径").Trim('"'), out var candidateMl))
            d["选稿原容量"]=candidateMl;
        return d;
    }
    private string ValueOf(string label)
    {
        // Matches the first editor whose label equals ignoring case; an unknown label yields an
        // empty string.
        var e = _editors.FirstOrDefault(x=>x.Definition.Label.Equals(label,StringComparison.OrdinalIgnoreCase)); if (e==null) return "";
        if (e.CheckBox != null) return e.CheckBox.IsChecked == true ? "开" : "关";
        if (e.ChipPanel!=null) return GetChipSelection(e.ChipPanel) ?? "";
        // The combo's selected string comes first, then the trimmed text box content, then an
        // empty string.
        return (e.ComboBox?.SelectedItem as string) ?? (e.TextBox?.Text.Trim() ?? "");
    }
}
