/*
 * Declares a factory that creates reconstruction service instances.
 */
using ReconstructionService;


namespace BL {
    public interface IReconstructionServiceFactory {
        IReconstructionService CreateReconstructionService();
    }
}
