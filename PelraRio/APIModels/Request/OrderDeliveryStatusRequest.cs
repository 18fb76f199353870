/*
 * Binds one delivery status; if omitted it takes the enum's zero value.
 */
using Microsoft.AspNetCore.Mvc;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Request;

[BindProperties]
public class OrderDeliveryStatusRequest
{
  public OrderDeliveryStatuses NewStatus { get; set; }
}
