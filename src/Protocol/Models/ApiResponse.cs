/*
 * Defines the JSON envelope every HTTP endpoint returns: a numeric code, a message and optional
 * data, which the server serializes as code, message and data. Ok always sets code 200 and Error
 * defaults to 500. Data stays settable so a handler can fill it after the object is built.
 */
namespace PrintScan.Client.Protocol.Models;

/// <summary>
/// API 响应模型
/// </summary>
public class ApiResponse
{
    /// <summary>
    /// 状态码
    /// </summary>
    public int Code { get; set; } = 200;

    /// <summary>
    /// 响应消息
    /// </summary>
    public string Message { get; set; } = "OK";

    /// <summary>
    /// 响应数据
    /// </summary>
    public object? Data { get; set; }

    /// <summary>
    /// 成功响应
    /// </summary>
    public static ApiResponse Ok(string message = "OK", object? data = null)
    {
        return new ApiResponse
        {
            Code = 200,
            Message = message,
            Data = data
        };
    }

    /// <summary>
    /// 错误响应
    /// </summary>
    public static ApiResponse Error(string message, int code = 500, object? data = null)
    {
        return new ApiResponse
        {
            Code = code,
            Message = message,
            Data = data
        };
    }
}
