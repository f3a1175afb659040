// Sends the SendMailInfo XML in the file named by the first argument; prints the code and the message.
using GALLANIX.WebServer.Handlers;

string errorString = string.Empty;
int code = new CvSMTPMgr().SendSMTPMail(File.ReadAllText(args[0]), ref errorString);
Console.WriteLine(code);
Console.WriteLine(errorString);
return code;
