/*
 * Hosts the whole UI inside MyErrorBoundary: an exit dialog, the main layout, a progress tracker
 * and a tool index, a version footer, and the settings and login modals. Each child is handed this
 * component as "root" and captured into a property, so children can reach one another through it.
 * Only one of the progress tracker and the tool index is visible at a time, chosen by
 * mainLayout.toggleDispTool. After the first render, a missing server address opens the settings
 * modal, and otherwise a missing session opens the login modal.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace POPCORN {
  public class Root : ComponentBase {
    protected override void BuildRenderTree(RenderTreeBuilder builder) {
      builder.OpenComponent<MyErrorBoundary>(0);
      builder.AddAttribute(1, "ChildContent", (RenderFragment)(content => {
        content.OpenComponent<ConfirmAppExitDialog>(2);
        // Reference captures are assigned only after the render that creates the child, so these
        // properties are still null while the first render tree is being built.
        content.AddComponentReferenceCapture(3, value => confirmAppExitDialog = (ConfirmAppExitDialog)value);
        content.CloseComponent();
        content.AddMarkupContent(4, "\n    ");
        content.OpenComponent<MainLayout>(5);
        content.AddAttribute(6, "root", this);
        // NotOnSession is copied in when the tree is built, so children see a new value only after
        // Root renders again.
        content.AddAttribute(7, "NotOnSession", NotOnSession);
        content.AddComponentReferenceCapture(8, value => mainLayout = (MainLayout)value);
        content.CloseComponent();
        content.AddMarkupContent(9, "\n    ");
        content.OpenElement(10, "div");
        content.AddAttribute(11, "style", (mainLayout != null && mainLayout.toggleDispTool ? "display: none" : "display: block") + ";");
        content.OpenComponent<ProgressTracker>(12);
        content.AddAttribute(13, "root", this);
        content.AddAttribute(14, "NotOnSession", NotOnSession);
        content.AddComponentReferenceCapture(15, value => progressTracker = (ProgressTracker)value);
        content.CloseComponent();
        content.CloseElement();
        content.AddMarkupContent(16, "\n    ");
        content.OpenElement(17, "div");
        content.AddAttribute(18, "style", (mainLayout != null && mainLayout.toggleDispTool ? "display: block" : "display: none") + ";");
        content.OpenComponent<ToolIndex>(19);
        content.AddAttribute(20, "root", this);
        content.AddAttribute(21, "NotOnSession", NotOnSession);
        content.AddComponentReferenceCapture(22, value => toolIndex = (ToolIndex)value);
        content.CloseComponent();
        content.CloseElement();
        content.AddMarkupContent(23, "\n    ");
        content.OpenElement(24, "footer");
        content.AddAttribute(25, "class", "progress-footer");
        content.AddContent(26, "Version: ");
        content.AddContent(27, Global.GetVersion());
        content.AddMarkupContent(28, " &nbsp; © Example Works Co., Ltd. All Rights Reserved.");
        content.CloseElement();
        content.AddMarkupContent(29, "\n    ");
        content.OpenComponent<Setting>(30);
        content.AddAttribute(31, "root", this);
        content.AddComponentReferenceCapture(32, value => settingModal = (Setting)value);
        content.CloseComponent();
        content.AddMarkupContent(33, "\n    ");
        content.OpenComponent<Login>(34);
        content.AddAttribute(35, "root", this);
        content.AddComponentReferenceCapture(36, value => loginModal = (Login)value);
        content.CloseComponent();
      }));
      builder.CloseComponent();
    }

    public ConfirmAppExitDialog confirmAppExitDialog { get; set; }
    public MainLayout mainLayout { get; set; }
    public ProgressTracker progressTracker { get; set; }
    public ToolIndex toolIndex { get; set; }
    Setting? settingModal {  get; set; }
    public Login? loginModal { get; set; }
    bool _not_on_session = true;
    public bool NotOnSession {
      get {
        return _not_on_session;
      }
      set {
        _not_on_session = value;
      }
    }
    public void Dispose() {
    }

    protected override void OnInitialized() {
      // Auth.RaiseLoginForm (a lost session found while converting) opens the login here.
      Auth.LoginForm += RefreshSessionAsync;
      base.OnInitialized();
    }
    // Root からデコレートしたビューの再レンダリング指示
    public void RefreshState() {
      // Children call this through their root reference after changing shared state such as
      // toggleDispTool, so both wrapper styles are rebuilt.
      StateHasChanged();
    }
    // 各キー設定
    public void SettingsShowAsync() {
      NotOnSession = true;
      // The modal is opened on a background task that is not awaited, so this method returns
      // before the modal is shown.
      Task.Run(() => { settingModal.ShowAsync(); });
    }
    // ログインコール
    public void RefreshSessionAsync() {
      NotOnSession = true;
      progressTracker.DisplayBackDrop = true;
      loginModal.ShowAsync();
    }
    // 終了確認ダイアログ表示（ＪＳを呼び出す）
    private async void ConfirmExit() {
      await JS.InvokeVoidAsync("ShowConfirmAppExitDialog");
    }
    [Inject]
    private IJSRuntime JS { get; set; }

    protected override void OnAfterRender(bool firstRender) {
      if (firstRender) {
        // Child references are set only once the first render has finished, so this check runs
        // here rather than in OnInitialized. The server address is checked before the session, so
        // the login prompt does not appear until a server is configured.
        if (string.IsNullOrWhiteSpace(Properties.Settings.Default.ServerAddr)) {
          // 初回アクセスにつきサーバー情報の入力へ誘導
          progressTracker.DisplayBackDrop = true;
          SettingsShowAsync();
        } else if (!Auth.HasActiveSession) {
          // ログイン情報無しにつきログイン誘導
          progressTracker.DisplayBackDrop = true;
          RefreshSessionAsync();
        }
      }
      base.OnAfterRender(firstRender);
    }
  }
}
