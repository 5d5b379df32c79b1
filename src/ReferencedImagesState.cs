/*
 * Orders the loading state of a plan's referenced images, from none referenced to all loaded.
 */
namespace BL {
    public enum ReferencedImagesState {
        NOT_REFERENCED_IMAGES,
        ANY_REFERENCED_IMAGE_LOADED,
        NOT_ALL_REFERENCED_IMAGES_LOADED,
        ALL_REFERENCED_IMAGES_LOADED
    }
}
