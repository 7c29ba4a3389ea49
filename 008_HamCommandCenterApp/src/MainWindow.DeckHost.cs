using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using HamCommandCenter.Core;
using HamCommandCenter.Modules;

namespace HamCommandCenter.App;

/// <summary>
/// 메인 창 = "운영실 덱" Avalonia 창.
/// 덱 HTML 웹뷰의 메시지를 디스패처로 넘기고, 서브창(모듈 독)을 열고 닫는다.
/// </summary>
public partial class MainWindow : Window, IDeckHost
{
    /// <summary>① 서브창 제목.</summary>
    private static string PopTitle(string id) => id switch
    {
        "log"     => I18n.T("win.log"),
        "cluster" => I18n.T("win.cluster"),
        _         => I18n.T("win.map"),
    };

    /// <summary>③ stage 현재 뷰 = 활성 서브창 id.</summary>
    private static string PopView(string id) => id switch
    {
        "log"     => "log",
        "cluster" => "cluster",
        _         => "map",
    };

    /// <summary>
    /// ② 설정의 지도 배치에 맞춰, 팝업이면 지도 서브창을 열고 아니면 닫는다.
    /// </summary>
    private void SyncPopWindows()
    {
        // Any MapModule value other than "pop" closes the map sub-window, so this call both opens
        // and closes it to match settings.
        if (App.Services.MapModule == "pop")
            OpenModule("map");
        else
            CloseModule("map");

        // 로그는 본창 상시 도킹 스트립 탭 → 서브창을 닫는다.
        CloseModule("log");

        // DX 클러스터는 본창 상시 스트림 + 흡수 모달로만 연다 → 서브창을 닫는다.
        CloseModule("cluster");
    }

    // ① 서브창 열기/닫기는 모듈 독에 맡긴다.
    private void OpenModule(string id) => _dock.Open(id);
    private void CloseModule(string id) => _dock.Close(id);

    // 웹뷰 메시지 → DeckMessageDispatcher
    private void OnWebMessage(object? sender, WebMessageReceivedEventArgs e)
    {
        // Messages are dropped unless the deck web view is showing the deck page, so a
        // navigated-away page cannot drive the dispatcher.
        if (!DeckWebHost.IsDeckPage(_deck)) return;
        if (!DeckBridge.TryRead(e.Body, out var kind, out var root)) return;
        // Web message events can arrive off the UI thread, so handling is posted to the Avalonia
        // UI thread before the dispatcher touches controls.
        Dispatcher.UIThread.Post(() => HandleMessage(kind, root));
    }

    private void HandleMessage(string kind, System.Text.Json.JsonElement root)
        => _deckDispatch.Dispatch(kind, root);

    /// <summary>본창 상시 도킹 로그 + 팝업 로그 창에 QSO 조회 결과를 밀어 넣는다.</summary>
    private void PushLookup(string json)
    {
        // An empty or whitespace payload is skipped, because it would produce a call with no
        // argument.
        if (string.IsNullOrWhiteSpace(json)) return;
        // The JSON is spliced in raw as a script literal, so it must be a valid JSON value.
        var script = $"HamCommandCenter.logLookup({json})";
        try
        {
            _deck.InvokeScript(script);
            // The log sub-window gets the same script only if it is open; Find returning null
            // skips it.
            _dock.Find("log")?.PushScript(script);
        }
        catch { }
    }

    /// <summary>본창 VOACAP 분석창에 매트릭스 결과를 밀어 넣는다(Json 페이로드).</summary>
    private void PushSweep(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return;
        var script = $"HamCommandCenter.voacapSweep({json})";
        try
        {
            _deck.InvokeScript(script);
        }
        catch { }
    }

    // ---- 측정 유틸: XAML의 x:Name 자식 토글/갱신 ----

    /// <summary>
    /// x:Name으로 찾은 자식 컨트롤의 IsVisible을 켜고 끈다. 찾지 못하면 무시한다.
    /// </summary>
    private void SetChildVisible(string name, bool on)
    {
        var c = this.FindControl<Control>(name);
        if (c == null) return;
        c.IsVisible = on;
    }

    /// <summary>컨트롤을 제한 없는 크기로 다시 측정한다.</summary>
    private void MeasureUnbounded(Control c)
    {
        // Size.Infinity lets the control report its natural desired size without a parent's
        // limits.
        c?.Measure(Size.Infinity);
    }
}
