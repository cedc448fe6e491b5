using System;

namespace PrintScan.Client.UI;

/// <summary>
/// 激活窗口请求接口
/// 当 HTTP 服务收到 activate 请求时，通过此接口通知 TrayApplication 激活窗口
/// </summary>
public interface IActivateNotifier
{
    /// <summary>
    /// 请求激活窗口（设置回调后，当收到 activate 请求时调用该回调）
    /// </summary>
    void SetActivateCallback(Action callback);

    /// <summary>
    /// 收到 activate 请求时调用
    /// </summary>
    void RequestActivate();
}

/// <summary>
/// 激活窗口请求通知实现
/// 由 TrayApplication 持有，HTTP 服务通过 IActivateNotifier 间接触发回调
/// </summary>
public class ActivateNotifier : IActivateNotifier
{
    private Action? _onActivate;

    /// <summary>
    /// Only one callback is held; a later call replaces the earlier one.
    /// </summary>
    public void SetActivateCallback(Action callback)
    {
        _onActivate = callback;
    }

    /// <summary>
    /// 收到 activate 请求时调用
    /// </summary>
    public void RequestActivate()
    {
        // Before a callback is set, a request does nothing; exceptions from the callback never
        // reach the HTTP caller.
        try
        {
            _onActivate?.Invoke();
        }
        catch
        {
            // 忽略激活失败
        }
    }
}
