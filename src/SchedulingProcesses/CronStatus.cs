/*
 * Eleven job states with explicit values from 0 to 10, so stored or transmitted numbers keep their
 * meaning even if the members are reordered.
 */
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using LorlaNor.Core;
using LorlaNor.Core.Infrastructure;
using LorlaNor.Services.Helpers;
using LorlaNor.Services.SourceOperations;

namespace LorlaNor.Services.SchedulingProcesses
{
    public enum CronStatus
    {
        STARTING = 0,
        WAITING = 1,
        QUEUED = 2,
        PROCESSING = 3,
        RUNNING = 4,
        COMPLETED = 5,
        STOPPING = 6,
        WILLBESTOPPED = 7,
        STOPPED = 8,
        DELETED = 9,
        DELETING = 10,
    }
}
