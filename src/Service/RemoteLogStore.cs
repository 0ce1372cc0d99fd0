/*
 * ClientLogInput carries a device number and a message. Writers add entries without waiting
 * because the channel is unbounded, and the host's stop token ends the reading loop.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Evmevik.Application.UploadBadgeOffline.Service;

public class ClientLogInput
{
    public string DeviceNo { get; set; }

    public string Message { get; set; }
}

/// <summary>
/// Client logs for the server: written to the channel, posted one by one by a loop that runs with
/// the program.
/// </summary>
public class RemoteLogStore(ILogger<RemoteLogStore> logger, CommonSettingsOptions commonSettingsOptions)
    : BackgroundService
{
    private readonly Channel<ClientLogInput> _channel = Channel.CreateUnbounded<ClientLogInput>();

    public ChannelWriter<ClientLogInput> Writer => _channel.Writer;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // ReadAllAsync waits for new entries and ends by throwing once the host's stop token is
        // cancelled.
        await foreach (var input in _channel.Reader.ReadAllAsync(stoppingToken))
        {
            try
            {
                await BadgeServerApi.Create(commonSettingsOptions.ServerUrl).CreateClientLogAsync(input, stoppingToken);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                logger.LogWarning("上传客户端日志失败:{msg}", ex.Message);
            }
        }
    }
}
