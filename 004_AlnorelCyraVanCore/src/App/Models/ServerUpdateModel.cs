// The server updates the agent sends are the API's ServerUpdateDto; the core's users name it ServerUpdateModel.
global using ServerUpdateModel = Alnorel.CyraVan.API.DTO.ServerUpdateDto;
