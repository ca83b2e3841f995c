/*
 * Numbers advertisement placements from 1, so an unset value of 0 matches no member.
 */
namespace Kiosk.Database
{
    public enum AdvertisementTypes
    {
        MenuBarImage = 1,
        CarouselImage = 2,
        MarqueeImage = 3,
        CarouselVideo = 4,
        Screensaver = 5,
        MarqueeImageSmall = 6,
        SplitScreenVideoSmall =7,
        SplitScreenVideoLarge =8,
    }
}
