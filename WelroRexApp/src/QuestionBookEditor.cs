/*
 * A WPF control that edits a question book whose only stored form is the text of a caller-supplied
 * TextBox. Each edit builds a new QuestionBook record, serializes it with QuestionBooks.Write and
 * writes it back to that TextBox, after pushing the previous text onto an undo stack. Edits made
 * to the source from outside reparse the book and clear the history instead. Render rebuilds one
 * expander card per entry that matches the search box, plus an editor for any preserved original
 * text. The card inputs call Change and Commit, and the preview panel runs
 * QuestionFeed.SearchEntries on the current entries without modifying them.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WelroRex.Core.Questions;

namespace WelroRex.App;

/// <summary>问答管理界面：直接编辑问题与回答，原始内容作为保险保留。</summary>
sealed class QuestionBookEditor:UserControl
{
 /// <summary>
 /// Holds the serialized book: the control parses it at construction and on outside edits, and
 /// writes every committed change back into it.
 /// </summary>
 private readonly TextBox _source;
 private readonly TextBox _search=new()
 {
  Height=34,Padding=new Thickness(8,3,8,3),VerticalContentAlignment=VerticalAlignment.Center,ToolTip="搜索问题、回答、分类或关键词"
 };
 private readonly StackPanel _cards=new();
 private readonly TextBlock _count=new()
 {
  Foreground=Brushes.SlateGray,FontSize=12,Margin=new(0,8,0,8)
 };
 private readonly TextBox _probe=new()
 {
  Height=34,Padding=new Thickness(8,3,8,3),VerticalContentAlignment=VerticalAlignment.Center,
  ToolTip="输入关键词，预览当前稿件中能找到的问答"
 };
 private readonly TextBlock _result=new()
 {
  Text="输入关键词预览检索结果；不会更改问答屏当前选择。",
  Foreground=Brushes.SlateGray,FontSize=12,TextWrapping=TextWrapping.Wrap
 };
 /// <summary>
 /// Both stacks hold whole serialized snapshots of the source text rather than per-field changes;
 /// Commit trims _undo to 100 snapshots.
 /// </summary>
 private readonly Stack<string> _undo=[],_redo=[];
 private readonly Button _undoButton,_redoButton,_addButton;
 private readonly Expander _testPanel;
 /// <summary>
 /// _updating is true only while this control assigns _source.Text, so the source TextChanged
 /// handler can skip reparsing its own writes. _expanded is the Id of the card that should stay
 /// open across re-renders.
 /// </summary>
 private QuestionBook _book;private bool _updating,_readOnly;private string? _expanded;

 public bool IsReadOnly
 {
  get=>_readOnly;
  set
  {
   if(_readOnly==value)return;
   // Re-renders because every card copies the read-only state into its inputs, checkboxes and
   // delete button when it is built.
   _readOnly=value;_addButton.IsEnabled=!value;UpdateHistory();Render();
  }
 }

 public QuestionBookEditor(TextBox source)
 {
  _source=source;_book=QuestionBooks.Read(source.Text);FontWeight=FontWeights.Normal;Foreground=Tint("#263548");
  // Replaces the Expander template for every expander in this control: the header is a
  // ToggleButton two-way bound to IsExpanded, its chevron rotates 180 degrees when checked, and
  // the body stays collapsed until IsExpanded is true.
  Resources.Add(typeof(Expander),System.Windows.Markup.XamlReader.Parse(
   "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Expander'>" +
   " <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Expander'>" +
   "  <Border CornerRadius='8' Padding='{TemplateBinding Padding}' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}'>" +
   "   <DockPanel>" +
   "    <ToggleButton DockPanel.Dock='Top' Content='{TemplateBinding Header}' ContentTemplate='{TemplateBinding HeaderTemplate}' IsChecked='{Binding IsExpanded,RelativeSource={RelativeSource TemplatedParent},Mode=TwoWay}' HorizontalContentAlignment='Stretch' Foreground='{TemplateBinding Foreground}'>" +
   "     <ToggleButton.Template><ControlTemplate TargetType='ToggleButton'><Grid Background='Transparent'><Grid.ColumnDefinitions><ColumnDefinition Width='20'/><ColumnDefinition Width='*'/></Grid.ColumnDefinitions>" +
   "      <Path x:Name='arrow' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' Data='M 0,0 L 4,4 L 8,0' Stroke='#718096' StrokeThickness='1.4' Width='8' Height='4' VerticalAlignment='Center' HorizontalAlignment='Left' RenderTransformOrigin='0.5,0.5'/>" +
   "      <ContentPresenter Grid.Column='1'/></Grid><ControlTemplate.Triggers><Trigger Property='IsChecked' Value='True'><Setter TargetName='arrow' Property='RenderTransform'><Setter.Value><RotateTransform Angle='180'/></Setter.Value></Setter></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter Property='Opacity' Value='0.7'/></Trigger></ControlTemplate.Triggers></ControlTemplate></ToggleButton.Template>" +
   "    </ToggleButton>" +
   "    <ContentPresenter x:Name='body' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' ContentSource='Content' Visibility='Collapsed' Margin='0,8,0,0'/>" +
   "   </DockPanel>" +
   "  </Border>" +
   "  <ControlTemplate.Triggers><Trigger Property='IsExpanded' Value='True'><Setter TargetName='body' Property='Visibility' Value='Visible'/></Trigger></ControlTemplate.Triggers>" +
   " </ControlTemplate></Setter.Value></Setter>" +
   "</Style>"));
  var root=new DockPanel();Content=root;
  var head=new StackPanel{Margin=new(0,8,0,0)};DockPanel.SetDock(head,Dock.Top);root.Children.Add(head);
  var title=new DockPanel{Margin=new(0,0,0,8)};var commands=new StackPanel{Orientation=Orientation.Horizontal};DockPanel.SetDock(commands,Dock.Right);title.Children.Add(commands);
  _addButton=ActionButton("新增问答",AddEntry,true);commands.Children.Add(_addButton);
  _undoButton=ActionButton("撤销",()=>Restore(_undo,_redo));_undoButton.ToolTip="撤销问答修改或删除";commands.Children.Add(_undoButton);
  _redoButton=ActionButton("重做",()=>Restore(_redo,_undo));commands.Children.Add(_redoButton);
  title.Children.Add(new TextBlock{Text="本稿问答",FontSize=15,FontWeight=FontWeights.Medium,VerticalAlignment=VerticalAlignment.Center});
  head.Children.Add(title);head.Children.Add(Placeholder(_search,"搜索问题、回答、分类或关键词"));head.Children.Add(_count);
  var testContent=new StackPanel{Margin=new(0,8,0,0)};
  var testInput=new DockPanel();var tryButton=ActionButton("查找",RunTest);DockPanel.SetDock(tryButton,Dock.Right);testInput.Children.Add(tryButton);
  _probe.Margin=new(0,0,8,0);testInput.Children.Add(Placeholder(_probe,"输入关键词，预览检索结果"));testContent.Children.Add(testInput);
  testContent.Children.Add(new Border{Background=Tint("#F3F7FC"),CornerRadius=new(7),Padding=new(10),Margin=new(0,6,0,0),Child=new ScrollViewer{MaxHeight=110,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Content=_result}});
  _testPanel=new Expander{Header="预览检索结果",Content=testContent,Margin=new(0,8,0,0),Foreground=Tint("#37638C"),FontSize=12};
  DockPanel.SetDock(_testPanel,Dock.Bottom);root.Children.Add(_testPanel);
  // The card list is added last, so DockPanel's default last-child fill gives it the space between
  // the header and the preview panel docked at the bottom.
  root.Children.Add(new ScrollViewer{Content=_cards,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
  _search.TextChanged+=(_,_)=>Render();
  _probe.KeyDown+=(_,e)=>{if(e.Key==Key.Enter){RunTest();e.Handled=true;}};
  // An outside edit means the undo snapshots no longer lead to the current text, so history is
  // cleared and any open card is closed before re-rendering.
  source.TextChanged+=(_,_)=>{if(_updating)return;_book=QuestionBooks.Read(source.Text);ResetHistory();_expanded=null;Render();InvalidateTest();};
  // Ctrl+Z and Ctrl+Y act on book history only when focus is not in a TextBox, which leaves text
  // boxes their own undo. The modifier test is an exact match, so Ctrl+Shift+Z is not handled
  // here.
  PreviewKeyDown+=(_,e)=>{if(Keyboard.Modifiers!=ModifierKeys.Control||Keyboard.FocusedElement is TextBox)return;if(e.Key==Key.Z){Restore(_undo,_redo);e.Handled=true;}if(e.Key==Key.Y){Restore(_redo,_undo);e.Handled=true;}};
  Render();UpdateHistory();
 }

 static SolidColorBrush Tint(string hex)=>new((Color)ColorConverter.ConvertFromString(hex));

 /// <summary>
 /// Lays the hint over the input in the same grid cell. It ignores hit testing so clicks reach the
 /// TextBox, and it is visible only while the input is empty.
 /// </summary>
 static Grid Placeholder(TextBox input,string text)
 {
  var grid=new Grid();grid.Children.Add(input);
  var hint=new TextBlock
  {
   Text=text,FontSize=12,Foreground=Brushes.SlateGray,IsHitTestVisible=false,
   VerticalAlignment=VerticalAlignment.Center,Margin=new(10,0,12,0),
   TextTrimming=TextTrimming.CharacterEllipsis
  };
  grid.Children.Add(hint);
  void Refresh()=>hint.Visibility=input.Text.Length==0?Visibility.Visible:Visibility.Collapsed;
  input.TextChanged+=(_,_)=>Refresh();Refresh();return grid;
 }

 static Button ActionButton(string text,Action action,bool primary=false)
 {
  var button=new Button{Content=text,Padding=new(10,6,10,6),Margin=new(6,0,0,0),HorizontalContentAlignment=HorizontalAlignment.Center,FontSize=12};
  if(primary){button.Background=Tint("#37638C");button.Foreground=Brushes.White;}
  button.Click+=(_,_)=>action();return button;
 }

 public bool Validate(out string message)=>QuestionBooks.Validate(_book,out message);
 public void ResetHistory(){_undo.Clear();_redo.Clear();UpdateHistory();}
 private void UpdateHistory(){_undoButton.IsEnabled=!_readOnly&&_undo.Count>0;_redoButton.IsEnabled=!_readOnly&&_redo.Count>0;}
 private void InvalidateTest(){_result.Text="问答已修改，请重新查找。预览不会保存修改。";}

 /// <summary>
 /// Does nothing in read-only mode or when the serialized result equals the current source text, so
 /// edits that change nothing leave no undo entry.
 /// </summary>
 private void Commit(QuestionBook next,bool render=false)
 {
  if(_readOnly)return;
  var text=QuestionBooks.Write(next);
  if(text==_source.Text)return;
  // A Stack enumerates from the top, so Take(100) keeps the newest 100 snapshots. Reversing them
  // before pushing them back puts the newest on top again: with 101 entries, only the oldest is
  // dropped.
  _undo.Push(_source.Text);if(_undo.Count>100)
  {var keep=_undo.Take(100).Reverse().ToArray();_undo.Clear();foreach(var item in keep)_undo.Push(item);}
  // A new edit invalidates redo. The finally block makes sure _updating is reset even if a
  // TextChanged handler throws.
  _redo.Clear();_book=next;_updating=true;try{_source.Text=text;}finally{_updating=false;}
  // By default there is no re-render, because field edits come from TextBoxes inside the current
  // cards and rebuilding them would discard the box being typed in.
  UpdateHistory();InvalidateTest();if(render)Render();
 }

 /// <summary>
 /// Serves both directions. Undo passes (_undo, _redo): the current text goes to redo and the
 /// popped snapshot becomes the source, and redo does the reverse. The book is reparsed from the
 /// restored text.
 /// </summary>
 private void Restore(Stack<string> from,Stack<string> to)
 {
  if(_readOnly||from.Count==0)return;
  to.Push(_source.Text);var text=from.Pop();_book=QuestionBooks.Read(text);_updating=true;
  try{_source.Text=text;}finally{_updating=false;}Render();UpdateHistory();InvalidateTest();
 }

 /// <summary>
 /// Rebuilds the entry array, replacing only the entry with the matching Id through update and
 /// keeping all others as they are.
 /// </summary>
 private void Change(string id,Func<QuestionEntry,QuestionEntry> update)
  =>Commit(_book with{Entries=_book.Entries.Select(e=>e.Id==id?update(e):e).ToArray()});

 /// <summary>
 /// Clears the search first so the blank new entry is listed. It sets _expanded before committing
 /// so that the rendered card for it opens. The Guid "N" format gives 32 hex digits without
 /// hyphens.
 /// </summary>
 private void AddEntry()
 {
  _search.Clear();
  var entry=new QuestionEntry(Guid.NewGuid().ToString("N"),"","","","","",true,"","",false);_expanded=entry.Id;Commit(_book with{Entries=[.._book.Entries,entry]},true);
 }

 private void Render()
 {
  _cards.Children.Clear();
  var query=_search.Text.Trim();
  // Joins five fields with spaces and does a case-insensitive substring test. An empty query
  // matches every entry, and a query could match across the boundary between two joined fields.
  var shown=_book.Entries.Where(e=>string.Join(" ",e.Question,e.Answer,e.Category,e.Keywords,e.SimilarQuestions)
   .Contains(query,StringComparison.OrdinalIgnoreCase)).ToArray();
  _count.Text=$"共{_book.Entries.Length}条 · 已启用{_book.Entries.Count(e=>e.Enabled)}条"+
   (query.Length==0?"":$" · 找到{shown.Length}条");
  // The original-text editor appears only when that text is non-empty. Each keystroke in it
  // commits without re-rendering.
  if(_book.OriginalText.Length>0)
  {
   var original=new TextBox{Text=_book.OriginalText,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=120,
    MaxHeight=240,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,IsUndoEnabled=true,UndoLimit=100,IsReadOnly=_readOnly};
   original.TextChanged+=(_,_)=>Commit(_book with{OriginalText=original.Text});
   var content=new StackPanel();
   content.Children.Add(new TextBlock
   {
    Text="原文已完整保留，尚未拆成问答卡片。可参考原文手动新增问答卡片。",
    FontSize=12,Foreground=Brushes.SlateGray,TextWrapping=TextWrapping.Wrap,Margin=new(0,6,0,8)
   });
   content.Children.Add(original);
   _cards.Children.Add(new Expander
   {
    Header="原有问答原文（已保留）",Content=content,Margin=new(0,0,0,10),
    Foreground=Tint("#37638C")
   });
  }
  foreach(var entry in shown)_cards.Children.Add(Card(entry));
  // Closes the preview panel, then at Loaded priority, after layout, scrolls the first TextBox
  // inside the first open expander into view.
  if(_expanded is not null)
  {
   _testPanel.IsExpanded=false;Dispatcher.BeginInvoke(new Action(()=>_cards.Children.OfType<Expander>()
    .Where(expander=>expander.IsExpanded).Select(expander=>expander.Content).OfType<StackPanel>().SelectMany(panel=>panel.Children.OfType<TextBox>())
    .FirstOrDefault()?.BringIntoView()),System.Windows.Threading.DispatcherPriority.Loaded);
  }
  if(shown.Length==0)_cards.Children.Add(new TextBlock
  {
   Text=query.Length>0?"没有找到相关问答。":"还没有问答卡片\n点击“新增问答”，填好问题和回答即可。",
   Foreground=Brushes.SlateGray,TextWrapping=TextWrapping.Wrap,Margin=new(10,20,10,20),FontSize=13
  });
 }

 /// <summary>
 /// The handlers capture entry.Id and look the entry up again in _book after each change, because
 /// the captured entry record no longer reflects edits made since the card was built.
 /// </summary>
 private Expander Card(QuestionEntry entry)
 {
  var questionTitle=new TextBlock{Text=Title(entry),FontSize=14,FontWeight=FontWeights.Medium,
   TextWrapping=TextWrapping.Wrap,Foreground=Tint("#263548")};
  var preview=new TextBlock
  {
   Text=entry.Answer.Length==0?"填写主播可以直接参考的回答":entry.Answer,
   FontSize=12,Foreground=Brushes.SlateGray,TextWrapping=TextWrapping.Wrap,
   MaxHeight=38,TextTrimming=TextTrimming.CharacterEllipsis,Margin=new(0,5,0,0)
  };
  var chips=new WrapPanel{Margin=new(0,5,0,0)};
  // Shows the category, if it is not blank, followed by the terms from Keywords, with at most five
  // chips. A category plus six keywords shows the category and the first four keywords.
  void FillChips(QuestionEntry e)
  {
   chips.Children.Clear();
   foreach(var item in (string.IsNullOrWhiteSpace(e.Category)?Array.Empty<string>():new[]{e.Category})
    .Concat(QuestionBooks.Terms(e.Keywords)).Take(5))
   {
    chips.Children.Add(new Border{Background=Tint("#E9F0F8"),CornerRadius=new(4),Margin=new(0,0,5,3),Padding=new(6,2,6,2),
     Child=new TextBlock{Text=item,FontSize=11,Foreground=Tint("#476887")}});
   }
  }
  FillChips(entry);
  var summary=new StackPanel();
  var summaryCommands=new DockPanel();
  var common=new CheckBox{Content="常用",ToolTip="固定显示在问答屏的常用问答区",
   IsChecked=entry.Pinned,IsEnabled=!_readOnly,FontSize=11,Margin=new(8,2,0,0)};
  common.Click+=(_,_)=>Change(entry.Id,e=>e with{Pinned=common.IsChecked==true});
  DockPanel.SetDock(common,Dock.Right);summaryCommands.Children.Add(common);
  var enabled=new CheckBox{Content="启用",
   IsChecked=entry.Enabled,IsEnabled=!_readOnly,VerticalAlignment=VerticalAlignment.Top,FontSize=11,Margin=new(8,2,0,0)};
  // Updates the title's disabled prefix and the count line in place instead of re-rendering; this
  // form of the count line has no match-count part.
  enabled.Click+=(_,_)=>
  {
   Change(entry.Id,e=>e with{Enabled=enabled.IsChecked==true});
   questionTitle.Text=Title(_book.Entries.Single(e=>e.Id==entry.Id));
   _count.Text=$"共{_book.Entries.Length}条 · 已启用{_book.Entries.Count(e=>e.Enabled)}条";
  };
  DockPanel.SetDock(enabled,Dock.Right);summaryCommands.Children.Add(enabled);
  summaryCommands.Children.Add(questionTitle);
  summary.Children.Add(summaryCommands);summary.Children.Add(preview);
  summary.Children.Add(chips);
  var fields=new StackPanel{Margin=new(0,10,0,0)};
  // Adds a label and a TextBox whose every TextChanged passes its full text to changed. A positive
  // height fixes the box height; otherwise it has a minimum height of 36.
  void Field(string label,string value,Action<string> changed,bool multiline=false,int height=0)
  {
   fields.Children.Add(new TextBlock{Text=label,FontSize=12,Foreground=Brushes.SlateGray,Margin=new(0,8,0,5),TextWrapping=TextWrapping.Wrap});
   var input=new TextBox{Text=value,AcceptsReturn=multiline,TextWrapping=TextWrapping.Wrap,Padding=new(8,4,8,4),
    IsUndoEnabled=true,UndoLimit=100,IsReadOnly=_readOnly,
    VerticalScrollBarVisibility=multiline?ScrollBarVisibility.Auto:ScrollBarVisibility.Hidden};
   if(height>0)input.Height=height;else input.MinHeight=36;
   input.TextChanged+=(_,_)=>changed(input.Text);fields.Children.Add(input);
  }
  Field("标准问题 · 必填",entry.Question,text=>
  {
   Change(entry.Id,e=>e with{Question=text});questionTitle.Text=Title(_book.Entries.Single(e=>e.Id==entry.Id));
  });
  Field("参考答案 · 必填",entry.Answer,text=>{Change(entry.Id,e=>e with{Answer=text});preview.Text=text;},true,110);
  Field("相似问法 · 选填，每行一种",entry.SimilarQuestions,text=>
   Change(entry.Id,e=>e with{SimilarQuestions=text}),true,70);
  Field("检索关键词 · 选填，用逗号分隔",entry.Keywords,text=>
  {
   Change(entry.Id,e=>e with{Keywords=text});FillChips(_book.Entries.Single(e=>e.Id==entry.Id));
  });
  Field("分类 · 选填，如物流、规格、售后",entry.Category,text=>
  {
   Change(entry.Id,e=>e with{Category=text});FillChips(_book.Entries.Single(e=>e.Id==entry.Id));
  });
  fields.Children.Add(new TextBlock
  {
   Text="问答屏按问题、答案、分类和关键词查找；点击结果后显示参考答案。",
   FontSize=11,Foreground=Brushes.SlateGray,TextWrapping=TextWrapping.Wrap,Margin=new(0,10,0,0)
  });
  var deleteRow=new DockPanel{Margin=new(0,8,0,0),LastChildFill=false};
  // Deleting re-renders so the card disappears. Because the deletion goes through Commit, undo can
  // bring it back.
  var delete=ActionButton("删除问答",()=>Commit(_book with{Entries=_book.Entries.Where(e=>e.Id!=entry.Id).ToArray()},true),false);
  delete.IsEnabled=!_readOnly;delete.ToolTip="删除后可用问答页的撤销恢复";DockPanel.SetDock(delete,Dock.Right);
  deleteRow.Children.Add(delete);fields.Children.Add(deleteRow);
  var expander=new Expander{Header=summary,Content=fields,IsExpanded=_expanded==entry.Id,Padding=new(12),
   Margin=new(0,0,0,10),Background=Tint("#F7F9FC"),BorderBrush=Tint("#E2E9F1"),BorderThickness=new(1),
   HorizontalContentAlignment=HorizontalAlignment.Stretch};
  // Ignores Expanded events that other elements raise and route through this one. Opening a card
  // records it as the one to keep open and closes the preview panel.
  expander.Expanded+=(_,e)=>
  {
   if(!ReferenceEquals(e.OriginalSource,expander))return;
   _expanded=entry.Id;
   _testPanel.IsExpanded=false;
   Dispatcher.BeginInvoke(new Action(()=>fields.Children.OfType<TextBox>().FirstOrDefault()?.BringIntoView()),
    System.Windows.Threading.DispatcherPriority.Loaded);
  };
  // Clears _expanded only if it still names this card, so collapsing an older card does not cancel
  // a newer choice.
  expander.Collapsed+=(_,e)=>
  {
   if(ReferenceEquals(e.OriginalSource,expander)&&_expanded==entry.Id)_expanded=null;
  };
  return expander;
 }

 /// <summary>
 /// For example, a disabled entry with a blank question reads "已停用 · 新问答 · 待填写".
 /// </summary>
 private static string Title(QuestionEntry e)=>(e.Enabled?"":"已停用 · ")+(string.IsNullOrWhiteSpace(e.Question)?"新问答 · 待填写":e.Question);

 /// <summary>
 /// Closes any open card and re-renders before opening the preview panel. It shows at most five
 /// matches, each as its question then its answer, separated by blank lines.
 /// </summary>
 private void RunTest()
 {
  _expanded=null;Render();_testPanel.IsExpanded=true;
  if(string.IsNullOrWhiteSpace(_probe.Text)){_result.Text="请先输入查找关键词。";return;}
  var found=QuestionFeed.SearchEntries(_book.Entries,_probe.Text,"");
  _result.Text=found.Length==0?"没有找到相关问答，请检查问题或补充检索关键词。":
   "找到以下参考问答：\n"+string.Join("\n\n",found.Take(5).Select(e=>e.Question+"\n"+e.Answer));
 }
}
