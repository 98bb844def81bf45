/*
 * Builds HidDeviceState objects from HidSharp devices and copies existing ones.
 */
using HidSharp;
using RenlaNor.Infrastructure.Classes;

namespace RenlaNor.Infrastructure.Interfaces;

public interface IHidDeviceStateFactory
{
    HidDeviceState Create(HidDevice hidDevice);

    HidDeviceState Clone(HidDeviceState dto);
}
