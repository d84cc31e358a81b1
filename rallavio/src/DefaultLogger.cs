/*
 * Writes errors and log entries to standard output through the console, and drops debug entries.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;

namespace rallavio;
public class DefaultLogger : ILogger
{
  public void Error(object obj)
  {
      System.Console.WriteLine(obj);
  }
  public void Log(object obj)
  {
      System.Console.WriteLine(obj);
  }
  public void Debug(object obj) { }
}
