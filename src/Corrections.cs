/*
 * Loads one scan record from the server and lets staff correct its product, quantity, order number
 * and note, or post a missed in/out movement. The correction goes back together with the version
 * the record was loaded at. Loading fills the fields under a loading flag. After that, every edit
 * runs Explain, which recomputes the projected stock, the impact text, the validation message and
 * whether Save may be pressed. Save blocks closing while its call runs. Any failure shows a reload
 * button, and a failure with an unknown outcome still makes Edit report a possible change.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Aldalix {
    // 编辑已有扫码记录：修改品名、数量、订单号、备注；
    // 已记账时同步更正关联流水，未记账的出入库记录可补记。
    internal sealed class Corrections : Window {
        private readonly Api api;
        private readonly string account, scanId;
        private readonly StackPanel body = new StackPanel();
        private readonly Button save = new Button{Name="SaveRevision",Style=(Style)Application.Current.FindResource("Primary"),MinWidth=104,Content="保存更正",IsEnabled=false};
        private readonly Button reload = new Button{Content="重新读取",Visibility=Visibility.Collapsed,Margin=new Thickness(0,0,10,0)};
        private readonly TextBlock message = Text("",13,"Muted");
        private readonly TextBlock impact = Text("",13,"Muted");
        private readonly TextBlock balance = Text("",15,"Ink",true);
        private readonly System.Windows.Controls.Border preview;
        private readonly TextBox product = Field("EditProduct"), quantity = Field("EditQuantity"), order = Field("EditOrder"), notes = Field("EditNote"), reason = Field("EditReason");
        private readonly CheckBox post = new CheckBox{Name="PostRevision",VerticalAlignment=VerticalAlignment.Bottom,Margin=new Thickness(18,0,4,9)}, confirm = new CheckBox{Name="ConfirmRevision",Content="已核对实物和单据，确认调整库存或关联流水",Margin=new Thickness(0,9,0,0)};
        /// <summary>
        /// Last record returned by the "revision" call. Explain compares the fields against it, and
        /// Save sends its version.
        /// </summary>
        private object snapshot;
        private Inbound.Customer deliveryCustomer;
        /// <summary>
        /// Set only when a delivery customer is picked, so repeated save attempts for that choice
        /// send the same receipt id. Populate clears both on every load.
        /// </summary>
        private string deliveryId;
        private readonly Button chooseCustomer = new Button{Name="EditCustomer",Margin=new Thickness(0,9,0,0),HorizontalAlignment=System.Windows.HorizontalAlignment.Left};
        /// <summary>
        /// writing blocks closing and re-entry while a save is running. closed stops async
        /// continuations from touching the window. loading makes Explain return early while fields
        /// are filled. uncertain stays true once a save has failed without a known outcome.
        /// </summary>
        private bool writing, closed, loading, uncertain;
        private readonly TextBlock identity = Text("编辑扫码记录",19,"Ink",true), stamp = Text("",13,"Muted"), state = Text("读取中",13,"Muted",true);
        private readonly StackPanel changes = new StackPanel();
        private readonly Expander optional = new Expander{Name="EditExtras",Margin=new Thickness(0,14,0,0),Foreground=Desk.Tone("Mint")};
        private readonly Expander history = new Expander{Name="EditHistory",Margin=new Thickness(0,10,0,0),Foreground=Desk.Tone("Muted")};
        /// <summary>
        /// Returns true when the dialog saved, or when a save may have reached the server, so the
        /// caller can refresh in either case. The task is already complete because ShowDialog
        /// blocks until the window closes.
        /// </summary>
        internal static Task<bool> Edit(Api api, Window owner, string account, string scanId) {
            var w=new Corrections(api,owner,account,scanId); var result=w.ShowDialog(); return Task.FromResult(result==true||w.uncertain);
        }
        private Corrections(Api api, Window owner, string account, string scanId) {
            this.api=api; this.account=account; this.scanId=scanId; Title="编辑扫码记录 · ICHNAIA"; Owner=owner; ShowInTaskbar=false; WindowStartupLocation=WindowStartupLocation.CenterOwner;
            Width=Math.Min(582,SystemParameters.WorkArea.Width); Height=Math.Min(530,SystemParameters.WorkArea.Height); MinWidth=Math.Min(470,Width); MinHeight=Math.Min(430,Height);
            FontFamily=owner.FontFamily; FontSize=14; Foreground=Desk.Tone("Ink"); Background=Desk.Tone("Surface"); UseLayoutRounding=true;
            var root=new DockPanel(); Content=root;
            var header=new DockPanel{Margin=new Thickness(22,16,22,4)}; var badge=new Border{Child=state,Background=Desk.Tone("FieldBg"),Padding=new Thickness(10,5,10,5),CornerRadius=new CornerRadius(7),Margin=new Thickness(10,0,0,0),VerticalAlignment=VerticalAlignment.Top}; DockPanel.SetDock(badge,System.Windows.Controls.Dock.Right); header.Children.Add(badge);
            var identityPanel=new StackPanel(); identityPanel.Children.Add(identity); stamp.Margin=new Thickness(0,4,0,0); identityPanel.Children.Add(stamp); header.Children.Add(identityPanel); DockPanel.SetDock(header,System.Windows.Controls.Dock.Top); root.Children.Add(header);
            var footer=new StackPanel{Margin=new Thickness(22,4,22,14)}; DockPanel.SetDock(footer,System.Windows.Controls.Dock.Bottom); root.Children.Add(footer);
            var previewPanel=new StackPanel(); previewPanel.Children.Add(balance); impact.Margin=new Thickness(0,3,0,0); previewPanel.Children.Add(impact);
            // The confirmation box follows the form's enabled state, so it cannot be ticked while
            // loading or saving.
            confirm.SetBinding(IsEnabledProperty,new System.Windows.Data.Binding("IsEnabled"){Source=body}); previewPanel.Children.Add(confirm);
            preview=Box(previewPanel); preview.Visibility=Visibility.Collapsed; footer.Children.Add(preview);
            var actions=new DockPanel{Margin=new Thickness(0,12,0,0)}; var cancel=new Button{Content="取消",IsCancel=true,Margin=new Thickness(0,0,10,0)};
            // Buttons dock right in array order: Save sits at the far right, then Cancel, then
            // Reload. The hint is added last, so it fills the remaining space.
            foreach(var candidate in new[]{save,cancel,reload}){DockPanel.SetDock(candidate,System.Windows.Controls.Dock.Right);actions.Children.Add(candidate);} message.Margin=new Thickness(0,6,0,0); footer.Children.Add(message);
            var editHint=Text("保存后保留修改历史",12,"Muted"); editHint.VerticalAlignment=VerticalAlignment.Center; actions.Children.Add(editHint); footer.Children.Add(actions);
            body.Margin=new Thickness(22,0,22,12); root.Children.Add(new ScrollViewer{Content=body,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
            // Any field change unticks the confirmation, so stock effects must be confirmed again
            // after each edit. The reason box is left out because it never changes the outcome.
            foreach(var input in new[]{product,quantity,order,notes}) input.TextChanged+=(s,e)=>{if(!loading){confirm.IsChecked=false;Explain();}};
            post.Checked+=(s,e)=>{confirm.IsChecked=false;Explain();}; post.Unchecked+=(s,e)=>{confirm.IsChecked=false;Explain();}; confirm.Checked+=(s,e)=>Explain(); confirm.Unchecked+=(s,e)=>Explain(); save.Click+=async(s,e)=>await Save(); reload.Click+=async(s,e)=>await LoadRevision(); Loaded+=async(s,e)=>await LoadRevision();
            // Closing is refused while a save is running. Save clears writing before it sets
            // DialogResult, so the successful close is not cancelled.
            Closing+=(_,e)=>{if(writing)e.Cancel=true;}; Closed+=(s,e)=>closed=true;
        }
        private static TextBox Field(string name)=>new TextBox{Name=name}; private static TextBlock Text(string value,int size=14,string brush="Ink",bool bold=false)=>new TextBlock{Text=value,TextWrapping=TextWrapping.Wrap,FontSize=size,Foreground=Desk.Tone(brush),FontWeight=bold?FontWeights.DemiBold:FontWeights.Normal};
        private static System.Windows.Controls.Border Box(UIElement child)=>new System.Windows.Controls.Border{Background=Desk.Tone("FieldBg"),Padding=new Thickness(14,11,14,11),CornerRadius=new CornerRadius(8),Child=child};
        private static StackPanel Input(string caption,TextBox box){var panel=new StackPanel{Margin=new Thickness(0,12,0,0)}; var label=Text(caption,13,"Muted",true); label.Margin=new Thickness(0,0,0,5); panel.Children.Add(label); panel.Children.Add(box); AutomationProperties.SetName(box,caption); return panel;}
        private async Task LoadRevision(){
            // Ignores calls while a load or save is running, or after the window has closed. The
            // form stays disabled until the new record is fully applied.
            if(loading||writing||closed)return; loading=true; body.IsEnabled=save.IsEnabled=false; reload.Visibility=Visibility.Collapsed; message.Visibility=Visibility.Visible; message.Text="正在读取记录…"; message.Foreground=Desk.Tone("Muted");
            // A record without a version is rejected because Save needs that version for the
            // server's version check. Build runs only on the first successful load, while the body
            // is still empty.
            try{var loaded=await api.Call("revision",new {account,scanId});if(closed)return; if(string.IsNullOrEmpty(J.Text(loaded,"version")))throw new Failure("未读取到有效版本，请重试。",0,null); snapshot=loaded; if(body.Children.Count==0)Build();
                // loading is still true here, so the TextChanged and post Unchecked handlers
                // return early from Explain. Explain runs once, after loading is cleared. Labelled
                // codes lock the quantity field.
                product.Text=J.Text(loaded,"name"); quantity.Text=J.Num(loaded,"quantity").ToString(CultureInfo.InvariantCulture); order.Text=J.Text(loaded,"order"); notes.Text=J.Text(loaded,"note"); quantity.IsReadOnly=J.Flag(loaded,"assignedLabel"); quantity.ToolTip=quantity.IsReadOnly?"电子标签每码限 1 件":null; reason.Clear(); confirm.IsChecked=post.IsChecked=false; Populate(); body.IsEnabled=true; loading=false; Explain();}
            catch(Exception ex){if(!closed){Error(ex,true);}} finally{loading=false;}
        }
        private static Grid Pair(UIElement left,UIElement right){var panel=new Grid();panel.ColumnDefinitions.Add(new ColumnDefinition());panel.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});Grid.SetColumn(right,1);panel.Children.Add(left);panel.Children.Add(right);return panel;}
        private void Build(){
            // Each chosen customer gets a fresh receipt id. The choice changes what will be
            // posted, so the confirmation is reset.
            body.Children.Add(chooseCustomer);chooseCustomer.Click+=async(s,e)=>{var customer=await Inbound.Choose(api,this,false);if(customer==null||closed)return;deliveryCustomer=customer;deliveryId=Guid.NewGuid().ToString("D");confirm.IsChecked=false;Explain();};
            product.MaxLength=order.MaxLength=256;notes.MaxLength=2000;reason.MaxLength=500;notes.TextWrapping=TextWrapping.Wrap;notes.MaxHeight=88;notes.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;reason.TextWrapping=TextWrapping.Wrap;reason.MaxHeight=70;reason.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;
            var quantityPanel=Input("数量（件）",quantity);quantityPanel.Width=116;quantityPanel.Margin=new Thickness(12,12,0,0);body.Children.Add(Pair(Input("品名与包装规格",product),quantityPanel));
            body.Children.Add(Pair(Input("订单号（选填）",order),post));
            var details=new StackPanel();details.Children.Add(Input("备注",notes));details.Children.Add(Input("更正说明",reason));optional.Content=details;body.Children.Add(optional);history.Content=changes;body.Children.Add(history);
        }
        /// <summary>
        /// One-line summary of a history snapshot. The balance and note parts appear only when they
        /// are present.
        /// </summary>
        private static string Describe(object row)=>(J.Flag(row,"posted")?"已记账":"未记账")+"   "+J.Or(J.Text(row,"name"),"未填品规")+"   "+J.Num(row,"quantity")+" 件   订单 "+J.Or(J.Text(row,"order"),"未填写")+(J.Get(row,"stockAfter")==null?"":"   结存 "+J.Num(row,"stockAfter")+" 件")+(J.Text(row,"note").Length==0?"":"   备注 "+J.Text(row,"note"));
        private void Populate(){
            var mode=J.Text(snapshot,"mode"); deliveryCustomer=null;deliveryId=null;var posted=J.Flag(snapshot,"posted");identity.Text="编辑"+J.Dir(mode)+"记录   ·   "+account;
            // The badge reads posted, verification-only for mode "check", or unposted otherwise.
            state.Text=posted?"已记账":mode=="check"?"仅核验":"未记账";state.Foreground=Desk.Tone(posted?"Good":"Muted"); preview.Visibility=Visibility.Visible;
            stamp.Text=J.Time(J.Text(snapshot,"time"))+"    ·    "+J.Place(snapshot); if(mode=="in")stamp.Text+="    ·    "+J.Or(J.Text(snapshot,"customerName"),"未关联客户");
            // Posting a missed movement is offered only for unposted "in" or "out" records.
            post.Visibility=!posted&&(mode=="in"||mode=="out")?Visibility.Visible:Visibility.Collapsed; post.Content="补记"+J.Dir(mode);
            optional.IsExpanded=false; var edits=J.Rows(J.Get(snapshot,"edits")); changes.Children.Clear();
            history.Header="修改历史   "+edits.Length+" 次"; history.IsExpanded=false;
            if(edits.Length==0){changes.Children.Add(Text("尚无修改记录",13,"Muted"));}
            // Each history entry shows the actor, the before and after summaries, and the reason
            // only when one was given.
            foreach(var edit in edits){var row=new StackPanel{Margin=new Thickness(0,10,0,6)};row.Children.Add(Text(J.Time(J.Text(edit,"time"))+"    "+J.Text(edit,"actor")+(J.Flag(edit,"related")?"   关联更正":""),13,"Ink",true));row.Children.Add(Text("修改前    "+Describe(J.Get(edit,"before")),13,"Muted"));row.Children.Add(Text("修改后    "+Describe(J.Get(edit,"after")),13,"Ink"));if(J.Text(edit,"reason").Length>0)row.Children.Add(Text("说明    "+J.Text(edit,"reason"),13,"Muted"));changes.Children.Add(row);}
        }
        /// <summary>
        /// True only while the post box is both shown and ticked, so a hidden checked box never
        /// counts.
        /// </summary>
        private bool Posting=>post.Visibility==Visibility.Visible&&post.IsChecked==true;
        /// <summary>
        /// NumberStyles.None allows digits only, so signs, separators and decimals fail. "0" fails
        /// the positive check and "-3" fails parsing, while " 5 " passes after Trim. The upper
        /// bound is 2^53−1, the largest integer a double holds exactly.
        /// </summary>
        private bool Validate(out long value)=>long.TryParse(quantity.Text.Trim(),NumberStyles.None,CultureInfo.InvariantCulture,out value)&&value>0&&value<=9007199254740991L;
        private void Explain(){
            // && binds tighter than ||, so stock is affected when posting, or when a posted record
            // changes its quantity or product. An invalid quantity leaves changed at 0, but the
            // validation message then blocks saving.
            if(snapshot==null||loading||writing||!body.IsEnabled)return; long changed; var valid=Validate(out changed); var posted=J.Flag(snapshot,"posted"); var productChanged=product.Text.Trim()!=J.Text(snapshot,"name"); var quantityChanged=changed!=J.Num(snapshot,"quantity"); var mutatesStock=Posting||posted&&(quantityChanged||productChanged); var changedText=Posting||productChanged||quantityChanged||order.Text.Trim()!=J.Text(snapshot,"order")||notes.Text.Trim()!=J.Text(snapshot,"note");
            optional.Header=notes.Text.Trim().Length>0?"备注与更正说明  ·  已有备注":"备注与更正说明（选填）";
            // The first matching check wins here. The customer check and the stock check below may
            // replace it.
            var mode=J.Text(snapshot,"mode"); var validation=!valid?"数量须为正整数。":(posted||Posting)&&product.Text.Trim().Length==0?"请填写品名与包装规格。":"";
            // Posting an inbound record that has no customer requires a chosen delivery customer.
            // This message overrides the earlier ones until a customer is picked.
            var needsCustomer=Posting&&mode=="in"&&J.Text(snapshot,"customerId").Length==0;chooseCustomer.Visibility=needsCustomer?Visibility.Visible:Visibility.Collapsed;chooseCustomer.Content=deliveryCustomer==null?"选择送货客户":"送货客户    "+deliveryCustomer.Name+"    ·    更换";if(needsCustomer&&deliveryCustomer==null)validation="补入库前请先选客户，将为这条历史记录单独建单。";
            var baseline=J.Num(snapshot,"stock");
            balance.Text="此码库存   "+baseline+" 件";
            // Posting applies the full quantity, while a correction applies only the difference;
            // both are negated for outbound. Example: with stock 10, an outbound record changed
            // from 3 to 5 gives effect −2 and a preview of 8. Posting an outbound 12 against 10
            // gives −2, which blocks saving. A product-only change skips the preview.
            if(valid&&mutatesStock&&(Posting||quantityChanged)){var effect=(Posting?changed:changed-J.Num(snapshot,"quantity"))*(mode=="out"?-1:1);var after=baseline+effect;if(after<0)validation="此码库存不足，请核对数量。";else if(after>9007199254740991L)validation="更正后的库存超出数量上限。";else balance.Text+="    →    预计 "+after+" 件";}
            balance.Foreground=Desk.Tone(mutatesStock?"Mint":"Ink");
            // The text is chosen in order: posting first, then a posted product change, a posted
            // quantity change, a posted record with only order or note changes, and finally an
            // unposted edit.
            impact.Text=Posting?"将新增一笔"+J.Dir(mode)+"流水，按填写的数量调整库存。":posted&&productChanged?(quantityChanged?"将重算结存，并同步更正本轮关联流水的品规。":"件数不变，将同步更正本轮关联流水的品规。"):posted&&quantityChanged?"将按新数量重算本次及后续流水的结存。":posted?"件数不变，订单号和备注将同步到这笔流水。":"仅修改扫码记录，库存不变。";
            // Save needs a real change, no validation message and, when stock is affected, a
            // ticked confirmation.
            confirm.Visibility=mutatesStock&&validation.Length==0?Visibility.Visible:Visibility.Collapsed; message.Visibility=validation.Length>0?Visibility.Visible:Visibility.Collapsed; message.Foreground=Desk.Tone("Bad"); message.Text=validation; save.Content=Posting?"确认补记"+J.Dir(mode):"保存更正"; save.IsEnabled=changedText&&validation.Length==0&&(!mutatesStock||confirm.IsChecked==true);
        }
        /// <summary>
        /// A reload-required error disables the form, so only Reload or Cancel remain usable.
        /// </summary>
        private void Error(Exception ex,bool reloadRequired){message.Visibility=Visibility.Visible;message.Text=ex is Failure?ex.Message:"暂时无法处理，请重试。";message.Foreground=Desk.Tone("Bad");reload.Visibility=Visibility.Visible;if(reloadRequired){body.IsEnabled=false;save.IsEnabled=false;} }
        /// <summary>
        /// On failure, uncertain is set when the error is not a Failure or is marked uncertain.
        /// That check runs first, so failure.Status is read only for a Failure. Uncertain, 409 and
        /// 403 results lock the form until reload; other failures re-enable Save for a retry.
        /// </summary>
        private async Task Save(){
            // The quantity is validated again so that the number sent is the parsed value, not the
            // raw text.
            if(!save.IsEnabled||writing||!Validate(out var quantity))return; writing=true;save.IsEnabled=body.IsEnabled=false;reload.Visibility=Visibility.Collapsed;message.Visibility=Visibility.Visible;message.Foreground=Desk.Tone("Muted");message.Text="正在保存…";
            // customerId and receiptId are sent only when posting with a chosen customer;
            // otherwise both are null. Every correction carries the version that was loaded
            // earlier.
            try{var delivering=Posting&&deliveryCustomer!=null;await api.Call("correct",new{account,scanId,version=J.Text(snapshot,"version"),customerId=delivering?deliveryCustomer.Id:null,receiptId=delivering?deliveryId:null,name=product.Text.Trim(),quantity,order=order.Text.Trim(),note=notes.Text.Trim(),post=Posting,reason=reason.Text.Trim()});writing=false;DialogResult=true;}
            catch(Exception ex){writing=false;body.IsEnabled=true;var failure=ex as Failure;var unknown=failure==null||failure.Uncertain;uncertain|=unknown;Error(ex,unknown||failure.Status==409||failure.Status==403);if(body.IsEnabled)save.IsEnabled=true;}
        }
    }
}
