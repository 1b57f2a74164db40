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
	/// Rebuilds the whole parameter form from _def.Fields, replacing every editor and its handlers.
	/// _applyingOptions is held true during construction and restored afterwards. Dependencies are
	/// refreshed only once the form is complete.
	/// </summary>
	private void BuildForm()
	{
		// The previous flag value is saved rather than reset to false, so a call nested inside an
		// outer options pass keeps the outer pass's state.
		bool applyingOptions = _applyingOptions;
		_applyingOptions = true;
		try
		{
			// Both the visual children and _editors are cleared together, so every editor in
			// _editors always maps to a control currently in the form.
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
			// All on/off fields share one horizontal panel, created lazily by the first such field
			// and placed at that field's position in the form.
			WrapPanel wrapPanel = null;
			FieldDef[] fields = _def.Fields;
			foreach (FieldDef field in fields)
			{
				TextBlock textBlock = new TextBlock
				{
					Text = field.Label + (field.Required ? " *" : ""),
					Style = (Style)FindResource("TechFieldLabel"),
					Margin = new Thickness(2.0, 2.0, 0.0, 1.0)
				};
				TextBox textBox = null;
				FrameworkElement frameworkElement;
				ComboBox comboBox = null;
				WrapPanel chipPanel = null;
				CheckBox checkBox = null;
				WrapPanel thumbnailPanel = null;
				UIElement container;
				Border border = null;
				Button uploadAddButton = null;
				StackPanel stackPanel = null;
				// A field counts as a toggle only when its options are exactly "关", "开" in that
				// order. Any other two-option list becomes a combo box.
				bool flag = field.Options.SequenceEqual(new string[2] { "关", "开" });
				StackPanel stackPanel2;
				TextBlock textBlock2;
				TextBlock textBlock3;
				if (flag)
				{
					// Two field/kind pairs get replacement checkbox captions. Every other toggle
					// shows its label plus the required marker, because the separate label is
					// collapsed below.
					string text = ((!(_uiKind == "detail_replace") && !(_uiKind == "detail_design")) || !(field.Label == "随机发货")) ? ((_uiKind == "prompt_gen" && field.Label == "豆包分段") ? "生成豆包可直接粘贴的分段提示词" : (field.Label + (field.Required ? " *" : ""))) : "随机发货模式";
					CheckBox checkBox3 = (checkBox = new CheckBox
					{
						Content = new TextBlock
						{
							Text = text,
							TextWrapping = TextWrapping.Wrap,
							MaxWidth = CapacityColumnWidth
						},
						IsChecked = string.Equals(field.Default, "开", StringComparison.Ordinal),
						VerticalAlignment = VerticalAlignment.Center,
						Foreground = (Brush)FindResource("TechText"),
						Margin = new Thickness(0.0, 1.0, 14.0, 5.0),
						Tag = field
					});
					// Random delivery on the detail pages has its own handlers. All other toggles
					// share BooleanField_Changed.
					if ((_uiKind == "detail_replace" || _uiKind == "detail_design") && field.Label == "随机发货")
					{
						checkBox3.Checked += RandomDelivery_Checked;
						checkBox3.Unchecked += RandomDelivery_Unchecked;
					}
					else
					{
						checkBox3.Checked += BooleanField_Changed;
						checkBox3.Unchecked += BooleanField_Changed;
					}
					Border border2 = new Border
					{
						Child = checkBox3,
						Padding = new Thickness(2.0, 2.0, 0.0, 0.0)
					};
					frameworkElement = checkBox3;
					container = border2;
					// The checkbox carries its own caption, so the stacked label is hidden. The
					// label still goes into the FieldEditor so it is available later.
					textBlock.Visibility = Visibility.Collapsed;
					if (wrapPanel == null)
					{
						wrapPanel = new WrapPanel
						{
							Orientation = Orientation.Horizontal,
							Margin = new Thickness(0.0, 0.0, 0.0, 2.0)
						};
						wrapPanel.SizeChanged += new SizeChangedEventHandler(BooleanPanel_SizeChanged);
						FormPanel.Children.Add(wrapPanel);
						_boolOptionsPanel = wrapPanel;
					}
					wrapPanel.Children.Add(border2);
				}
				else if (field.Options.Length != 0 || field.OptionsKey.Length > 0)
				{
					// Options are materialised once and used both for the fallback check and as
					// the ItemsSource.
					string[] items = ResolveOptions(field).ToArray();
					// Remote keys take their default from OnlineApi, template_styles uses a fixed
					// automatic choice, and everything else uses the field default, with null
					// treated as empty.
					string text2 = (IsRemoteOptionsKey(field.OptionsKey) ? OnlineApi.OptionDefault(field.OptionsKey, "", null, BusinessChannel.Primary) : ((!(field.OptionsKey == "template_styles")) ? (field.Default ?? "") : "自动匹配（按产品名）"));
					// If the default is not among the options, the first option is selected
					// instead. With an empty list the unmatched default is kept, and the combo
					// then shows no selection.
					if (items.Length != 0 && !items.Contains(text2))
					{
						text2 = items[0];
					}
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
							SelectedItem = text2
						};
						comboBox.SelectionChanged += new SelectionChangedEventHandler(Field_SelectionChanged);
						frameworkElement = comboBox;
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
						comboBox.SelectedItem = text2;
						comboBox.SelectionChanged += new SelectionChangedEventHandler(Field_SelectionChanged);
						frameworkElement = comboBox;
						container = comboBox;
					}
				}
				else
				{
					textBox = new TextBox
					{
						Style = (Style)FindResource(field.Multiline ? "TechInputMultiLine" : "TechInput"),
						Text = field.Default ?? "",
						Margin = new Thickness(0.0, 1.0, 0.0, 3.0),
						AcceptsReturn = field.Multiline,
						TextWrapping = (field.Multiline ? TextWrapping.Wrap : TextWrapping.NoWrap),
						Height = (field.Multiline ? ((double)Math.Max(40, 24 * Math.Max(1, field.Lines) + 14)) : double.NaN),
						MinHeight = (double)(field.Multiline ? Math.Max(40, 24 * Math.Max(1, field.Lines) + 14) : 38),
						Padding = new Thickness(10.0, 5.0, 10.0, 5.0),
						VerticalContentAlignment = (field.Multiline ? VerticalAlignment.Top : VerticalAlignment.Center),
						VerticalScrollBarVisibility = (field.Multiline ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden),
						Tag = field
					};
					if (_uiKind == "prompt_opt" && field.Label == "原始提示词")
					{
						textBox.MaxHeight = 112.0;
						// The original-prompt box is capped at 112. The height and minimum are
						// clamped as well, so they never exceed the cap.
						textBox.Height = Math.Min(textBox.Height, 112.0);
						textBox.MinHeight = Math.Min(textBox.MinHeight, 72.0);
					}
					if (field.IsDir && field.Label == "保存位置")
					{
						// If the default output directory cannot be resolved, the field-definition
						// default stays in place.
						try
						{
							textBox.Text = NativeTaskExecutor.DefaultOutputDirectory(_def.Kind);
						}
						catch
						{
						}
					}
					// The hidden textbox is still the stored value for this field. The
					// single-capacity box and the capacity boxes write into it through
					// SyncLabelCapacities, and ReadLabelCapacities reads back from it when it
					// changes.
					if (_uiKind == "label_design" && field.Label == "规格多行")
					{
						StackPanel stackPanel3 = new StackPanel();
						textBox.Visibility = Visibility.Collapsed;
						stackPanel3.Children.Add(textBox);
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
						stackPanel3.Children.Add(_labelSingleCapacity);
						Grid grid2 = new Grid
						{
							Margin = new Thickness(0.0, 1.0, 0.0, 0.0)
						};
						grid2.ColumnDefinitions.Add(new ColumnDefinition
						{
							Width = new GridLength(1.0, GridUnitType.Star)
						});
						grid2.ColumnDefinitions.Add(new ColumnDefinition
						{
							Width = new GridLength(1.0, GridUnitType.Star)
						});
						// Five capacity boxes are laid out in two columns. Even indices open a new
						// row, so the boxes fill rows 0–2 and the last row has only its left cell.
						for (int j2 = 0; j2 < 5; j2++)
						{
							if (j2 % 2 == 0)
							{
								grid2.RowDefinitions.Add(new RowDefinition());
							}
							Grid grid3 = new Grid
							{
								Margin = new Thickness((j2 % 2 == 0) ? 0 : 8, 0.0, (j2 % 2 == 0) ? 8 : 0, 6.0)
							};
							grid3.ColumnDefinitions.Add(new ColumnDefinition
							{
								Width = GridLength.Auto
							});
							grid3.ColumnDefinitions.Add(new ColumnDefinition
							{
								Width = new GridLength(1.0, GridUnitType.Star)
							});
							TextBlock textBlock5 = new TextBlock
							{
								Text = $"容量 {j2 + 1}",
								Style = (Style)FindResource("TechFieldLabel"),
								VerticalAlignment = VerticalAlignment.Center,
								Margin = new Thickness(0.0, 0.0, 6.0, 0.0)
							};
							TextBox textBox2 = new TextBox
							{
								Style = (Style)FindResource("TechInput"),
								MinHeight = 32.0,
								Padding = new Thickness(8.0, 4.0, 8.0, 4.0),
								Margin = new Thickness(0.0),
								VerticalContentAlignment = VerticalAlignment.Center
							};
							textBox2.TextChanged += (object _, TextChangedEventArgs _) =>
							{
								SyncLabelCapacities();
							};
							Grid.SetColumn(textBlock5, 0);
							Grid.SetColumn(textBox2, 1);
							grid3.Children.Add(textBlock5);
							grid3.Children.Add(textBox2);
							Grid.SetColumn(grid3, j2 % 2);
							Grid.SetRow(grid3, j2 / 2);
							// Boxes and rows are appended, never replaced, so their index matches
							// the capacity number (index 0 is "容量 1").
							_labelCapacityBoxes.Add(textBox2);
							_labelCapacityRows.Add(grid3);
							grid2.Children.Add(grid3);
						}
						_labelCapacityGrid = grid2;
						stackPanel3.Children.Add(grid2);
						textBox.TextChanged += delegate
						{
							ReadLabelCapacities(textBox.Text);
						};
						frameworkElement = stackPanel3;
						container = stackPanel3;
					}
					else if (field.IsFile || field.IsDir)
					{
						Border border3 = (border = new Border
						{
							AllowDrop = true,
							BorderBrush = (Brush)FindResource("TechLine"),
							BorderThickness = new Thickness(1.0),
							CornerRadius = new CornerRadius(6.0),
							Padding = new Thickness(6.0),
							Margin = new Thickness(0.0, 1.0, 0.0, 3.0),
							Background = new SolidColorBrush(Color.FromArgb(24, 79, 195, 161))
						});
						StackPanel stackPanel4 = new StackPanel();
						Grid grid4 = new Grid();
						grid4.ColumnDefinitions.Add(new ColumnDefinition
						{
							Width = new GridLength(1.0, GridUnitType.Star)
						});
						grid4.ColumnDefinitions.Add(new ColumnDefinition
						{
							Width = GridLength.Auto
						});
						// The third column exists only for non-file fields that allow folders,
						// which matches where the folder button is added.
						if (!field.IsFile && field.AllowFolder)
						{
							grid4.ColumnDefinitions.Add(new ColumnDefinition
							{
								Width = GridLength.Auto
							});
						}
						textBox.Margin = new Thickness(0.0);
						textBox.AllowDrop = true;
						Grid.SetColumn(textBox, 0);
						grid4.Children.Add(textBox);
						if (!field.IsFile)
						{
							Button button = (uploadAddButton = new Button
							{
								Content = (field.IsDir ? "选择目录" : "添加文件"),
								Style = (Style)FindResource("TechBtnGhost"),
								Width = 82.0,
								MinHeight = 38.0,
								Margin = new Thickness(8.0, 0.0, 0.0, 0.0)
							});
							ConfigureUploadButton(button, field, textBox, false);
							button.Click += delegate
							{
								Browse(field, textBox);
							};
							Grid.SetColumn(button, 1);
							grid4.Children.Add(button);
							if (field.AllowFolder)
							{
								Button button2 = new Button
								{
									Content = "目录",
									Width = 50.0,
									MinHeight = 38.0,
									Padding = new Thickness(3.0),
									Margin = new Thickness(4.0, 0.0, 0.0, 0.0),
									Style = (Style)FindResource("TechBtnGhost"),
									ToolTip = ("添加文件夹并去重：" + field.Label)
								};
								System.Windows.Automation.AutomationProperties.SetName(button2, "添加文件夹 · " + field.Label);
								button2.Click += delegate
								{
									// Folder picking is ignored while a task runs or while the
									// path box is disabled.
									if (!_running && textBox.IsEnabled)
									{
										OpenFolderDialog openFolderDialog = new OpenFolderDialog();
										if (openFolderDialog.ShowDialog().GetValueOrDefault())
										{
											AddPaths(field, textBox, new string[1] { openFolderDialog.FolderName });
										}
									}
								};
								Grid.SetColumn(button2, 2);
								grid4.Children.Add(button2);
							}
						}
						// Upload fields show a clear button and a thumbnail strip instead of the
						// path grid. The whole zone is clickable and opens the picker through
						// UploadZone_MouseLeftButtonUp.
						if (field.IsFile)
						{
							StackPanel stackPanel5 = (stackPanel = new StackPanel
							{
								Orientation = Orientation.Horizontal,
								HorizontalAlignment = HorizontalAlignment.Right
							});
							Button button3 = new Button
							{
								Content = "清空",
								Style = (Style)FindResource("TechBtnGhost"),
								MinHeight = 28.0,
								FontSize = 11.0,
								Padding = new Thickness(6.0, 2.0, 6.0, 2.0),
								Margin = new Thickness(4.0, 0.0, 0.0, 0.0)
							};
							ConfigureUploadClearButton(button3, field, textBox);
							stackPanel5.Children.Add(button3);
							stackPanel4.Children.Add(stackPanel5);
							thumbnailPanel = new WrapPanel
							{
								Orientation = Orientation.Horizontal,
								HorizontalAlignment = HorizontalAlignment.Center
							};
							ScrollViewer content = new ScrollViewer
							{
								MinHeight = 64.0,
								MaxHeight = (double)((_uiKind == "label_design") ? 78 : 104),
								HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
								VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
								Content = thumbnailPanel
							};
							stackPanel4.Children.Add(content);
							border3.Cursor = System.Windows.Input.Cursors.Hand;
							border3.MouseLeftButtonUp += UploadZone_MouseLeftButtonUp;
						}
						else
						{
							// The save-location picker drops the drop-zone styling so it looks
							// like a plain input row. It still accepts drops.
							if (field.IsDir && field.Label == "保存位置")
							{
								border3.Background = Brushes.Transparent;
								border3.BorderThickness = new Thickness(0.0);
								border3.Padding = new Thickness(0.0);
								border3.Margin = new Thickness(0.0, 1.0, 0.0, 3.0);
							}
							stackPanel4.Children.Add(grid4);
						}
						border3.Child = stackPanel4;
						// Preview events are used so drops on the inner textbox are handled before
						// the textbox's own drag handling.
						border3.PreviewDragOver += FileBox_DragOver;
						border3.PreviewDrop += FileBox_Drop;
						frameworkElement = border3;
						container = border3;
					}
					else
					{
						textBox.TextChanged += TextBox_TextChanged;
						frameworkElement = textBox;
						container = textBox;
					}
				}
				System.Windows.Automation.AutomationProperties.SetName(frameworkElement, field.Label);
				if (textBox != null)
				{
					// The inner textbox gets the same accessible name as the outer wrapper, so
					// screen readers identify it even when it is nested in a drop zone.
					System.Windows.Automation.AutomationProperties.SetName(textBox, field.Label);
				}
				// Toggles get no block, since they already live in the shared panel. Their hint
				// and options status go straight into FormPanel.
				if (!flag)
				{
					stackPanel2 = new StackPanel
					{
						Tag = FormBlockTag
					};
				}
				else
				{
					stackPanel2 = null;
				}
				StackPanel stackPanel6 = stackPanel2;
				if (stackPanel6 != null)
				{
					stackPanel6.Children.Add(textBlock);
					stackPanel6.Children.Add(frameworkElement);
				}
				// The save location never shows a placeholder hint.
				string text3 = ((field.Label == "保存位置") ? "" : field.Placeholder);
				if (text3.Length != 0)
				{
					TextBlock textBlock6 = (textBlock2 = new TextBlock
					{
						Text = text3,
						FontSize = 11.0,
						Foreground = (Brush)FindResource("TechSubText"),
						TextWrapping = TextWrapping.Wrap,
						Margin = new Thickness(2.0, 0.0, 0.0, 2.0)
					});
				}
				else
				{
					textBlock2 = null;
				}
				TextBlock textBlock7 = textBlock2;
				if (field.OptionsKey.Length != 0)
				{
					TextBlock textBlock8 = (textBlock3 = new TextBlock
					{
						Text = ((field.OptionsKey == "template_styles") ? "本地模板待加载；当前不可执行" : "选项待刷新"),
						TextWrapping = TextWrapping.Wrap,
						Foreground = (Brush)FindResource("TechSubText"),
						FontSize = 11.0,
						Margin = new Thickness(2.0, 0.0, 0.0, 2.0)
					});
				}
				else
				{
					textBlock3 = null;
				}
				TextBlock optionsStatus = textBlock3;
				_editors.Add(new FieldEditor
				{
					Definition = field,
					Control = frameworkElement,
					TextBox = textBox,
					ComboBox = comboBox,
					ChipPanel = chipPanel,
					CheckBox = checkBox,
					Label = textBlock,
					Container = container,
					Block = stackPanel6,
					ThumbnailPanel = thumbnailPanel,
					DropZone = border,
					UploadAddButton = uploadAddButton,
					UploadActions = stackPanel,
					Hint = textBlock7,
					OptionsStatus = optionsStatus,
					HasValidSelection = (IsRemoteOptionsKey(field.OptionsKey) && OnlineApi.OptionStatus(field.OptionsKey, null, BusinessChannel.Primary) != "unavailable_special_only" && (comboBox?.SelectedItem is string || (chipPanel != null && GetChipSelection(chipPanel) != null)))
				});
				if (optionsStatus != null)
				{
					if (stackPanel6 != null)
					{
						stackPanel6.Children.Add(optionsStatus);
					}
					else
					{
						FormPanel.Children.Add(optionsStatus);
					}
				}
				if (textBox != null && field.Label == "产品名称" && _uiKind == "label_design")
				{
					// Typing a product name cancels any pending auto-detection. Clearing it
					// re-runs detection from the first line of the old bottle/label path, stripped
					// of quotes, when that file exists.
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
							string text4 = (ValueOf("老瓶或标签路径") ?? "").Split('\n')[0].Trim().Trim('"');
							if (text4.Length > 0 && File.Exists(text4))
							{
								AutoDetectProductName(text4);
							}
						}
					};
				}
				if (textBox != null && IsTemplateInput(field.Label))
				{
					// Editing a template path marks the template options stale and flags the
					// template picker as not executable until it is refreshed. Edits made while a
					// task is running are ignored.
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
				if (_uiKind == "label_design" && field.Label == "已选标签路径" && textBox != null)
				{
					textBox.TextChanged += delegate
					{
						ApplyLabelActionState();
						HighlightLabelSelection();
					};
				}
				if (textBox != null && thumbnailPanel != null)
				{
					textBox.TextChanged += delegate
					{
						RefreshThumbnails(textBox, thumbnailPanel);
						ClearPreviewIfInputEmptied(textBox);
					};
					// Thumbnails are drawn once for the initial text, since setting the default
					// text happened before this handler existed.
					RefreshThumbnails(textBox, thumbnailPanel);
				}
				if (textBlock7 != null)
				{
					if (stackPanel6 != null)
					{
						stackPanel6.Children.Add(textBlock7);
					}
					else
					{
						FormPanel.Children.Add(textBlock7);
					}
				}
				if (stackPanel6 != null)
				{
					FormPanel.Children.Add(stackPanel6);
				}
			}
			// Columns are applied after every block exists, because the layout rearranges the
			// finished children.
			ApplyFormColumns();
		}
		finally
		{
			_applyingOptions = applyingOptions;
		}
		// Runs after _applyingOptions is restored, so dependency updates behave as for a normal
		// change rather than as part of option application.
		RefreshDependencies();
	}
}
