// 替身(stand-in):LanTunnel 信令服务器的最小可用替代品,不属于本程序。
// 真正的信令服务器不在本仓库中,这里只按 src/Signaling/SignalingClient.cs 收发的 JSON 消息实现:
// 房间(创建/加入/密码/满员/序号耗尽/封禁)、候选地址与聊天转发、成员离开通知,
// 以及运营者在标准输入里输入的管理命令:kick ROOM PEER、close ROOM。
// 启动:dotnet run --project stubs/SignalingServer -- --urls http://127.0.0.1:8765
using LanTunnel.Stubs;

var server = new SignalingServer();
await server.StartAsync(args);
Console.WriteLine("signaling stand-in ready; commands: kick ROOM PEER | close ROOM");
_ = Task.Run(() =>
{
    string? line;
    while ((line = Console.ReadLine()) != null) Console.WriteLine(server.Command(line));
});
await server.WaitForShutdownAsync();
