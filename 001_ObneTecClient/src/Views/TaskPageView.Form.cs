/*
 * Rebuilds the task-parameter form from the field definitions in _def.Fields, creating one editor
 * per field. A field whose options are the two-element off/on pair becomes a checkbox. A field
 * with options or an options key becomes a combo box. File and directory fields get a drop zone,
 * one label-design field gets a five-slot capacity grid, and every other field gets a text box.
 * Each editor is recorded as a FieldEditor in _editors. Checkboxes share one wrap panel, while
 * every other field gets its own block holding its label, control, options status and hint. Extra
 * TextChanged handlers link certain fields to thumbnails, template status and product-name
 * detection.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Win32;
using ObneTec.Client.Services;

namespace ObneTec.Client.Views;

public partial class TaskPageView : UserControl, IComponentConnector
{
	/// <summary>
	/// Each call throws away the previous form and builds a new one, so it can be called again
	/// whenever the definition or the options change.
	/// </summary>
	private void BuildForm()
	{
		// The old flag value is saved and restored in the finally block. If BuildForm runs while
		// options are already being applied, the flag stays true on exit, and it is restored even
		// if building throws.
		bool applyingOptions = _applyingOptions;
		_applyingOptions = true;
		try
		{
			// The panel and all tracking lists are cleared together; otherwise _editors and the
			// capacity lists would keep entries pointing at controls that are no longer shown.
			FormPanel.Children.Clear();
			_editors.Clear();
			_labelCapacityBoxes.Clear();
			_labelCapacityRows.Clear();
			FormPanel.Children.Add(new TextBlock
			{
				Text = "任务参数",
				Style = (Style)FindResource("TechFieldLabel"),
				Margin = new Thickness(2.0, 0.0, 0.0, 3.0)
			});
			// The dynamic-options status line is created only when the task has dynamic options
			// and is kept in _optionsRefreshStatus so it can be updated later.
			if (HasDynamicOptions)
			{
				_optionsRefreshStatus = new TextBlock
				{
					Text = "动态选项待加载",
					TextWrapping = TextWrapping.Wrap,
					Foreground = (Brush)FindResource("TechSubText"),
					FontSize = 12.0,
					Margin = new Thickness(2.0, 0.0, 0.0, 6.0)
				};
				FormPanel.Children.Add(_optionsRefreshStatus);
			}
			// Created on the first toggle field and shared by every later toggle in this build, so
			// all checkboxes sit in one row where the first toggle appears.
			WrapPanel wrapPanel = null;
			FieldDef[] fields = _def.Fields;
			foreach (FieldDef field in fields)
			{
				TextBlock label = new TextBlock
				{
					Text = field.Label + (field.Required ? " *" : ""),
					Style = (Style)FindResource("TechFieldLabel"),
					Margin = new Thickness(2.0, 2.0, 0.0, 1.0)
				};
				TextBox textBox = null;
				FrameworkElement control;
				ComboBox comboBox = null;
				WrapPanel chipPanel = null;
				CheckBox checkBox = null;
				WrapPanel thumbnailPanel = null;
				UIElement container;
				Border dropZone = null;
				Button uploadAddButton = null;
				StackPanel uploadActions = null;
				// A field counts as a toggle only when its options are exactly "关" then "开" in
				// that order; any other order, or an extra item, sends it to the combo-box branch.
				bool isToggle = field.Options.SequenceEqual(new string[2] { "关", "开" });
				StackPanel block;
				TextBlock hint;
				TextBlock optionsStatus;
				if (isToggle)
				{
					// Two label and kind combinations get a fixed caption. Any other field shows
					// its label plus " *" when required, so a required field "X" reads "X *".
					string caption = ((!(_uiKind == "detail_replace") && !(_uiKind == "detail_design")) || !(field.Label == "随机发货")) ? ((_uiKind == "prompt_gen" && field.Label == "豆包分段") ? "生成豆包可直接粘贴的分段提示词" : (field.Label + (field.Required ? " *" : ""))) : "随机发货模式";
					// The box starts checked only when Default equals "开" ordinally, so a null or
					// other default leaves it unchecked; Tag carries the definition for the
					// handlers.
					checkBox = new CheckBox
					{
						Content = new TextBlock
						{
							Text = caption,
							TextWrapping = TextWrapping.Wrap,
							MaxWidth = CapacityColumnWidth
						},
						IsChecked = string.Equals(field.Default, "开", StringComparison.Ordinal),
						VerticalAlignment = VerticalAlignment.Center,
						Foreground = (Brush)FindResource("TechText"),
						Margin = new Thickness(0.0, 1.0, 14.0, 5.0),
						Tag = field
					};
					// The same kind-and-label test as the caption chooses the dedicated
					// random-delivery handlers; every other toggle shares BooleanField_Changed.
					if ((_uiKind == "detail_replace" || _uiKind == "detail_design") && field.Label == "随机发货")
					{
						checkBox.Checked += RandomDelivery_Checked;
						checkBox.Unchecked += RandomDelivery_Unchecked;
					}
					else
					{
						checkBox.Checked += BooleanField_Changed;
						checkBox.Unchecked += BooleanField_Changed;
					}
					Border toggleContainer = new Border
					{
						Child = checkBox,
						Padding = new Thickness(2.0, 2.0, 0.0, 0.0)
					};
					control = checkBox;
					container = toggleContainer;
					// The caption already shows the label inside the checkbox, and toggles get no
					// block, so the separate label is hidden but still stored in the editor.
					label.Visibility = Visibility.Collapsed;
					if (wrapPanel == null)
					{
						wrapPanel = new WrapPanel
						{
							Orientation = Orientation.Horizontal,
							Margin = new Thickness(0.0, 0.0, 0.0, 2.0)
						};
						// Only one toggle panel is made per build, and _boolOptionsPanel points to
						// it for later layout in the size-change handler.
						wrapPanel.SizeChanged += new SizeChangedEventHandler(BooleanPanel_SizeChanged);
						FormPanel.Children.Add(wrapPanel);
						_boolOptionsPanel = wrapPanel;
					}
					wrapPanel.Children.Add(toggleContainer);
				}
				else if (field.Options.Length != 0 || field.OptionsKey.Length > 0)
				{
					// Remote keys take their default from OnlineApi, and the template-styles key
					// starts at its auto-match entry. Otherwise the field default is used, with
					// null read as empty.
					string[] items = ResolveOptions(field).ToArray();
					string initialItem = (IsRemoteOptionsKey(field.OptionsKey) ? OnlineApi.OptionDefault(field.OptionsKey, "", null, BusinessChannel.Primary) : ((!(field.OptionsKey == "template_styles")) ? (field.Default ?? "") : "自动匹配（按产品名）"));
					// A start value missing from a non-empty list falls back to the first item, so
					// default "X" with items ["A","B"] selects "A"; an empty list keeps the value
					// unchanged.
					if (items.Length != 0 && !items.Contains(initialItem))
					{
						initialItem = items[0];
					}
					// Both branches build the same styled combo. The non-mode branch first applies
					// label-specific width and tooltips, then assigns items. In both branches
					// SelectionChanged is attached after SelectedItem is set, so the initial
					// selection does not raise Field_SelectionChanged.
					if (IsModeField(field))
					{
						comboBox = new ComboBox
						{
							Style = (Style)FindResource("TechCombo"),
							Margin = new Thickness(0.0, 1.0, 0.0, 3.0),
							Tag = field,
							MinHeight = 38.0,
							VerticalContentAlignment = VerticalAlignment.Center,
							ItemsSource = items,
							SelectedItem = initialItem
						};
						comboBox.SelectionChanged += new SelectionChangedEventHandler(Field_SelectionChanged);
						control = comboBox;
						container = comboBox;
					}
					else
					{
						comboBox = new ComboBox
						{
							Style = (Style)FindResource("TechCombo"),
							Margin = new Thickness(0.0, 1.0, 0.0, 3.0),
							Tag = field,
							MinHeight = 38.0,
							VerticalContentAlignment = VerticalAlignment.Center
						};
						if (_uiKind == "prompt_gen" && (field.Label == "平台" || field.Label == "视频比例" || field.Label == "时长" || field.Label == "条数"))
						{
							comboBox.MaxWidth = 150.0;
						}
						if (field.Label == "版本策略")
						{
							comboBox.ToolTip = "十套全部生成：一次出 10 套，风格互不重复\n① 承袭原调：照原标签排版，只把素材换新\n② 清冽水感：冷调，排版打乱\n③ 创新·自由：整张重排，每张方向随机\n④ 创新·突破：整张重造，最大胆\n⑤ 米白深棕·实物高级：米白底＋深棕大字＋实物\n⑥ 橙黄卡通·童趣：橙黄底＋卡通角色\n⑦ 薰衣草紫·插画柔和：淡紫＋插画\n⑧ 放射圈注·真人萌娃：射线圈注＋真人照片\n⑨ 紫色潮玩·萌趣：紫波浪＋潮玩\n⑩ 焦糖棕·实物专业：焦糖渐变＋实物特写\n自定义相似度：按「参考度」滑杆执行（0-100）";
						}
						if (field.Label == "风格方向")
						{
							comboBox.MaxDropDownHeight = 340.0;
							comboBox.ToolTip = "风格共 31 项，按六大类排：\n① 绘画手法：漫画·美式复古／漫画·日系／漫画·夸张／手绘笔触／水彩／水墨／版画素描／写实／涂鸦\n② 色彩情绪：多巴胺／孟菲斯／大胆撞色几何\n③ 极简扁平：极简留白／扁平插画／线描单色\n④ 复古怀旧：复古怀旧／复古版画／轻国潮\n⑤ 潮流亚文化：赛博朋克／酸性设计／超现实奇幻／工业标签\n⑥ 其他：国潮插画／日式淡雅／弥散渐变\n另外保留原来的 6 项色彩方向：随机原创／原色升级／黑金高级／橙红热力／蓝绿清爽／莫兰迪灰";
						}
						comboBox.ItemsSource = items;
						comboBox.SelectedItem = initialItem;
						comboBox.SelectionChanged += new SelectionChangedEventHandler(Field_SelectionChanged);
						control = comboBox;
						container = comboBox;
					}
				}
				else
				{
					// Multiline height is 24 per line plus 14, with Lines below 1 treated as 1 and
					// a floor of 40, so Lines = 3 gives 86 and Lines = 0 gives 40. Single-line
					// boxes size automatically with a minimum of 38.
					textBox = new TextBox
					{
						Style = (Style)FindResource(field.Multiline ? "TechInputMultiLine" : "TechInput"),
						Text = field.Default ?? "",
						Margin = new Thickness(0.0, 1.0, 0.0, 3.0),
						AcceptsReturn = field.Multiline,
						TextWrapping = (field.Multiline ? TextWrapping.Wrap : TextWrapping.NoWrap),
						Height = (field.Multiline ? Math.Max(40, 24 * Math.Max(1, field.Lines) + 14) : double.NaN),
						MinHeight = field.Multiline ? Math.Max(40, 24 * Math.Max(1, field.Lines) + 14) : 38,
						Padding = new Thickness(10.0, 5.0, 10.0, 5.0),
						VerticalContentAlignment = (field.Multiline ? VerticalAlignment.Top : VerticalAlignment.Center),
						VerticalScrollBarVisibility = (field.Multiline ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden),
						Tag = field
					};
					// Caps the original-prompt box, so a computed height of 134 (Lines = 5)
					// becomes 112 and the minimum is at most 72.
					if (_uiKind == "prompt_opt" && field.Label == "原始提示词")
					{
						textBox.MaxHeight = 112.0;
						textBox.Height = Math.Min(textBox.Height, 112.0);
						textBox.MinHeight = Math.Min(textBox.MinHeight, 72.0);
					}
					// The save location starts at the executor's default directory for this task
					// kind; if that call throws, the field default text is kept.
					if (field.IsDir && field.Label == "保存位置")
					{
						try
						{
							textBox.Text = NativeTaskExecutor.DefaultOutputDirectory(_def.Kind);
						}
						catch
						{
						}
					}
					// The real text box is hidden but still holds the value. One single-capacity
					// box and five capacity boxes edit it through SyncLabelCapacities, while edits
					// to the hidden box flow back through ReadLabelCapacities.
					if (_uiKind == "label_design" && field.Label == "规格多行")
					{
						StackPanel capacityPanel = new StackPanel();
						textBox.Visibility = Visibility.Collapsed;
						capacityPanel.Children.Add(textBox);
						_labelSingleCapacity = new TextBox
						{
							Style = (Style)FindResource("TechInput"),
							MinHeight = 34.0,
							Padding = new Thickness(10.0, 5.0, 10.0, 5.0),
							Margin = new Thickness(0.0, 1.0, 0.0, 3.0),
							VerticalContentAlignment = VerticalAlignment.Center
						};
						_labelSingleCapacity.TextChanged += delegate
						{
							SyncLabelCapacities();
						};
						capacityPanel.Children.Add(_labelSingleCapacity);
						Grid capacityGrid = new Grid
						{
							Margin = new Thickness(0.0, 1.0, 0.0, 0.0)
						};
						capacityGrid.ColumnDefinitions.Add(new ColumnDefinition
						{
							Width = new GridLength(1.0, GridUnitType.Star)
						});
						capacityGrid.ColumnDefinitions.Add(new ColumnDefinition
						{
							Width = new GridLength(1.0, GridUnitType.Star)
						});
						// Slots fill a two-column grid at row index/2 and column index%2: 0→(0,0),
						// 1→(0,1), 2→(1,0), 3→(1,1), 4→(2,0). A row is added on each even index,
						// giving three rows.
						for (int index = 0; index < 5; index++)
						{
							if (index % 2 == 0)
							{
								capacityGrid.RowDefinitions.Add(new RowDefinition());
							}
							Grid capacityRow = new Grid
							{
								Margin = new Thickness((index % 2 == 0) ? 0 : 8, 0.0, (index % 2 == 0) ? 8 : 0, 6.0)
							};
							capacityRow.ColumnDefinitions.Add(new ColumnDefinition
							{
								Width = GridLength.Auto
							});
							capacityRow.ColumnDefinitions.Add(new ColumnDefinition
							{
								Width = new GridLength(1.0, GridUnitType.Star)
							});
							TextBlock capacityLabel = new TextBlock
							{
								Text = $"容量 {index + 1}",
								Style = (Style)FindResource("TechFieldLabel"),
								VerticalAlignment = VerticalAlignment.Center,
								Margin = new Thickness(0.0, 0.0, 6.0, 0.0)
							};
							TextBox capacityBox = new TextBox
							{
								Style = (Style)FindResource("TechInput"),
								MinHeight = 32.0,
								Padding = new Thickness(8.0, 4.0, 8.0, 4.0),
								Margin = new Thickness(0.0),
								VerticalContentAlignment = VerticalAlignment.Center
							};
							capacityBox.TextChanged += (object _, TextChangedEventArgs _) =>
							{
								SyncLabelCapacities();
							};
							Grid.SetColumn(capacityLabel, 0);
							Grid.SetColumn(capacityBox, 1);
							capacityRow.Children.Add(capacityLabel);
							capacityRow.Children.Add(capacityBox);
							Grid.SetColumn(capacityRow, index % 2);
							Grid.SetRow(capacityRow, index / 2);
							// The list order matches the on-screen numbers, so
							// _labelCapacityBoxes[n-1] is the box labelled "容量 n"; the
							// single-capacity box is not in the list.
							_labelCapacityBoxes.Add(capacityBox);
							_labelCapacityRows.Add(capacityRow);
							capacityGrid.Children.Add(capacityRow);
						}
						_labelCapacityGrid = capacityGrid;
						capacityPanel.Children.Add(capacityGrid);
						textBox.TextChanged += delegate
						{
							ReadLabelCapacities(textBox.Text);
						};
						control = capacityPanel;
						container = capacityPanel;
					}
					else if (field.IsFile || field.IsDir)
					{
						dropZone = new Border
						{
							AllowDrop = true,
							BorderBrush = (Brush)FindResource("TechLine"),
							BorderThickness = new Thickness(1.0),
							CornerRadius = new CornerRadius(6.0),
							Padding = new Thickness(6.0),
							Margin = new Thickness(0.0, 1.0, 0.0, 3.0),
							Background = new SolidColorBrush(Color.FromArgb(24, 79, 195, 161))
						};
						StackPanel zoneContent = new StackPanel();
						Grid pathRow = new Grid();
						pathRow.ColumnDefinitions.Add(new ColumnDefinition
						{
							Width = new GridLength(1.0, GridUnitType.Star)
						});
						pathRow.ColumnDefinitions.Add(new ColumnDefinition
						{
							Width = GridLength.Auto
						});
						// A third column is added only for non-file fields that allow folders,
						// matching the extra folder button added below.
						if (!field.IsFile && field.AllowFolder)
						{
							pathRow.ColumnDefinitions.Add(new ColumnDefinition
							{
								Width = GridLength.Auto
							});
						}
						textBox.Margin = new Thickness(0.0);
						textBox.AllowDrop = true;
						Grid.SetColumn(textBox, 0);
						pathRow.Children.Add(textBox);
						// Only directory fields show the path row with a browse button; file
						// fields instead list their paths as thumbnails.
						if (!field.IsFile)
						{
							uploadAddButton = new Button
							{
								Content = (field.IsDir ? "选择目录" : "添加文件"),
								Style = (Style)FindResource("TechBtnGhost"),
								Width = 82.0,
								MinHeight = 38.0,
								Margin = new Thickness(8.0, 0.0, 0.0, 0.0)
							};
							ConfigureUploadButton(uploadAddButton, field, textBox, false);
							uploadAddButton.Click += delegate
							{
								Browse(field, textBox);
							};
							Grid.SetColumn(uploadAddButton, 1);
							pathRow.Children.Add(uploadAddButton);
							if (field.AllowFolder)
							{
								Button folderButton = new Button
								{
									Content = "目录",
									Width = 50.0,
									MinHeight = 38.0,
									Padding = new Thickness(3.0),
									Margin = new Thickness(4.0, 0.0, 0.0, 0.0),
									Style = (Style)FindResource("TechBtnGhost"),
									ToolTip = ("添加文件夹并去重：" + field.Label)
								};
								System.Windows.Automation.AutomationProperties.SetName(folderButton, "添加文件夹 · " + field.Label);
								folderButton.Click += delegate
								{
									// Clicks are ignored while a task runs or the box is disabled;
									// the chosen folder is passed to AddPaths as a single path.
									if (!_running && textBox.IsEnabled)
									{
										OpenFolderDialog openFolderDialog = new OpenFolderDialog();
										if (openFolderDialog.ShowDialog().GetValueOrDefault())
										{
											AddPaths(field, textBox, new string[1] { openFolderDialog.FolderName });
										}
									}
								};
								Grid.SetColumn(folderButton, 2);
								pathRow.Children.Add(folderButton);
							}
						}
						// For file fields the path row holding the text box is never added to the
						// zone, so the text box stays hidden but still stores the paths that drive
						// the thumbnails.
						if (field.IsFile)
						{
							uploadActions = new StackPanel
							{
								Orientation = Orientation.Horizontal,
								HorizontalAlignment = HorizontalAlignment.Right
							};
							Button clearButton = new Button
							{
								Content = "清空",
								Style = (Style)FindResource("TechBtnGhost"),
								MinHeight = 28.0,
								FontSize = 11.0,
								Padding = new Thickness(6.0, 2.0, 6.0, 2.0),
								Margin = new Thickness(4.0, 0.0, 0.0, 0.0)
							};
							ConfigureUploadClearButton(clearButton, field, textBox);
							uploadActions.Children.Add(clearButton);
							zoneContent.Children.Add(uploadActions);
							thumbnailPanel = new WrapPanel
							{
								Orientation = Orientation.Horizontal,
								HorizontalAlignment = HorizontalAlignment.Center
							};
							// Horizontal scrolling is disabled so thumbnails wrap. Height is
							// capped at 78 for label design and 104 otherwise, with vertical
							// scrolling beyond that.
							ScrollViewer thumbnailScroller = new ScrollViewer
							{
								MinHeight = 64.0,
								MaxHeight = (_uiKind == "label_design") ? 78 : 104,
								HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
								VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
								Content = thumbnailPanel
							};
							zoneContent.Children.Add(thumbnailScroller);
							dropZone.Cursor = System.Windows.Input.Cursors.Hand;
							dropZone.MouseLeftButtonUp += UploadZone_MouseLeftButtonUp;
						}
						else
						{
							// The save-location zone drops its border, padding and tint so the
							// path row looks like a plain input.
							if (field.IsDir && field.Label == "保存位置")
							{
								dropZone.Background = Brushes.Transparent;
								dropZone.BorderThickness = new Thickness(0.0);
								dropZone.Padding = new Thickness(0.0);
								dropZone.Margin = new Thickness(0.0, 1.0, 0.0, 3.0);
							}
							zoneContent.Children.Add(pathRow);
						}
						dropZone.Child = zoneContent;
						// Preview events on the zone catch drags and drops over any child,
						// including the inner text box.
						dropZone.PreviewDragOver += FileBox_DragOver;
						dropZone.PreviewDrop += FileBox_Drop;
						control = dropZone;
						container = dropZone;
					}
					else
					{
						// Only a plain text box gets the generic TextBox_TextChanged handler; path
						// and capacity boxes rely on their own handlers.
						textBox.TextChanged += TextBox_TextChanged;
						control = textBox;
						container = textBox;
					}
				}
				// The control and the text box can differ (drop zone, capacity panel), so both
				// carry the field label as their automation name.
				System.Windows.Automation.AutomationProperties.SetName(control, field.Label);
				if (textBox != null)
				{
					System.Windows.Automation.AutomationProperties.SetName(textBox, field.Label);
				}
				// Toggles get no block; their status and hint are appended straight to FormPanel
				// after the shared checkbox row.
				if (!isToggle)
				{
					block = new StackPanel
					{
						Tag = FormBlockTag
					};
				}
				else
				{
					block = null;
				}
				if (block != null)
				{
					block.Children.Add(label);
					block.Children.Add(control);
				}
				// The save-location field never shows a placeholder hint, whatever its definition
				// holds.
				string placeholder = ((field.Label == "保存位置") ? "" : field.Placeholder);
				if (placeholder.Length != 0)
				{
					hint = new TextBlock
					{
						Text = placeholder,
						FontSize = 11.0,
						Foreground = (Brush)FindResource("TechSubText"),
						TextWrapping = TextWrapping.Wrap,
						Margin = new Thickness(2.0, 0.0, 0.0, 2.0)
					};
				}
				else
				{
					hint = null;
				}
				// Every field with an options key gets a status line. For template styles the line
				// states that the task cannot run until local templates load.
				if (field.OptionsKey.Length != 0)
				{
					optionsStatus = new TextBlock
					{
						Text = ((field.OptionsKey == "template_styles") ? "本地模板待加载；当前不可执行" : "选项待刷新"),
						TextWrapping = TextWrapping.Wrap,
						Foreground = (Brush)FindResource("TechSubText"),
						FontSize = 11.0,
						Margin = new Thickness(2.0, 0.0, 0.0, 2.0)
					};
				}
				else
				{
					optionsStatus = null;
				}
				// HasValidSelection is true only for remote options keys whose status is not
				// "unavailable_special_only" and that have a string selection; it is false for
				// every other field here.
				_editors.Add(new FieldEditor
				{
					Definition = field,
					Control = control,
					TextBox = textBox,
					ComboBox = comboBox,
					ChipPanel = chipPanel,
					CheckBox = checkBox,
					Label = label,
					Container = container,
					Block = block,
					ThumbnailPanel = thumbnailPanel,
					DropZone = dropZone,
					UploadAddButton = uploadAddButton,
					UploadActions = uploadActions,
					Hint = hint,
					OptionsStatus = optionsStatus,
					HasValidSelection = (IsRemoteOptionsKey(field.OptionsKey) && OnlineApi.OptionStatus(field.OptionsKey, null, BusinessChannel.Primary) != "unavailable_special_only" && (comboBox?.SelectedItem is string || (chipPanel != null && GetChipSelection(chipPanel) != null)))
				});
				if (optionsStatus != null)
				{
					if (block != null)
					{
						block.Children.Add(optionsStatus);
					}
					else
					{
						FormPanel.Children.Add(optionsStatus);
					}
				}
				// Typing a product name cancels any pending auto-detection. Blanking it reruns
				// detection on the first line of the bottle/label path, trimmed and unquoted, but
				// only if that file exists.
				if (textBox != null && field.Label == "产品名称" && _uiKind == "label_design")
				{
					textBox.TextChanged += delegate
					{
						if (!string.IsNullOrWhiteSpace(textBox.Text))
						{
							try
							{
								_labelAutoDetectCts?.Cancel();
							}
							catch
							{
							}
						}
						else
						{
							string bottlePath = (ValueOf("老瓶或标签路径") ?? "").Split('\n')[0].Trim().Trim('"');
							if (bottlePath.Length > 0 && File.Exists(bottlePath))
							{
								AutoDetectProductName(bottlePath);
							}
						}
					};
				}
				// Editing a template input marks the template options dirty and rewrites the
				// template editor's status. The editor is looked up when the edit happens, so
				// fields built after this one are found, and edits are ignored while a task runs.
				if (textBox != null && IsTemplateInput(field.Label))
				{
					textBox.TextChanged += delegate
					{
						if (!_running)
						{
							_templateOptionsDirty = true;
							FieldEditor fieldEditor = _editors.FirstOrDefault((FieldEditor e) => e.Definition.OptionsKey == "template_styles");
							if (fieldEditor?.OptionsStatus != null)
							{
								fieldEditor.OptionsStatus.Text = "模板路径已变更，请刷新本地模板；当前不可执行";
							}
						}
					};
				}
				// Changing the selected label path updates the label action state and the
				// highlighted selection.
				if (_uiKind == "label_design" && field.Label == "已选标签路径" && textBox != null)
				{
					textBox.TextChanged += delegate
					{
						ApplyLabelActionState();
						HighlightLabelSelection();
					};
				}
				// Thumbnails refresh on every edit and once now, so an initial path already shows
				// its thumbnails.
				if (textBox != null && thumbnailPanel != null)
				{
					textBox.TextChanged += delegate
					{
						RefreshThumbnails(textBox, thumbnailPanel);
						ClearPreviewIfInputEmptied(textBox);
					};
					RefreshThumbnails(textBox, thumbnailPanel);
				}
				if (hint != null)
				{
					if (block != null)
					{
						block.Children.Add(hint);
					}
					else
					{
						FormPanel.Children.Add(hint);
					}
				}
				// The block is attached last, so its children appear in order: label, control,
				// options status, hint.
				if (block != null)
				{
					FormPanel.Children.Add(block);
				}
			}
			// Columns are laid out once every block exists, while the flag is still set.
			ApplyFormColumns();
		}
		finally
		{
			_applyingOptions = applyingOptions;
		}
		// Runs after the flag is restored and only if building did not throw, so dependency
		// updates see the caller's flag value.
		RefreshDependencies();
	}
}
