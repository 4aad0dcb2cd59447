using System.IO;
using System.Net.Http;
using System.Net.Sockets;

namespace GalmeLin.APP.Services;

/// <summary>A short Persian message for the user, by the kind of the exception.</summary>
public static class ExceptionTranslator
{
    public static string Translate(Exception? exception) => exception switch
    {
        null => "خطای ناشناخته‌ای رخ داد. لطفاً دوباره تلاش کنید.",
        OperationCanceledException or TimeoutException => "زمان ارتباط با سرور به پایان رسید.",
        HttpRequestException or SocketException => "ارتباط با سرور برقرار نشد. اتصال اینترنت را بررسی کنید.",
        UnauthorizedAccessException => "دسترسی به فایل یا پوشه مجاز نیست.",
        IOException => "خطا در خواندن یا نوشتن فایل. فضای دیسک را بررسی کنید.",
        InvalidDataException => "فایل دریافت‌شده معتبر نیست.",
        _ => "خطای غیرمنتظره‌ای رخ داد. لطفاً دوباره تلاش کنید."
    };
}
